/*
 * Shows a window whose two buttons record accept or decline in Accepted and close it, so the
 * caller reads Accepted afterwards.
 */
using System.Windows;
using MahApps.Metro.Controls;

namespace Pribeno.WPF.Views;

public partial class DsgvoWindow : MetroWindow
{
    /// <summary>
    /// Stays false if the window is closed without clicking either button.
    /// </summary>
    public bool Accepted { get; private set; }

    public DsgvoWindow()
    {
        InitializeComponent();
    }

    private void BtnAccept_Click(object sender, RoutedEventArgs e)
    {
        Accepted = true;
        Close();
    }

    private void BtnDecline_Click(object sender, RoutedEventArgs e)
    {
        Accepted = false;
        Close();
    }
}

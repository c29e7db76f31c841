/*
 * Consent dialog whose accept and decline buttons record the choice in Accepted and then close the
 * window.
 */
using System.Windows;
using MahApps.Metro.Controls;

namespace Pribeno.WPF.Views;

public partial class DsgvoWindow : MetroWindow
{
    /// <summary>
    /// Stays false when the window closes without either button being pressed.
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

using System.Windows;

namespace Pribeno.WPF.Views;

public partial class ChangeRoundWindow
{
    public int SelectedRound { get; private set; }

    public ChangeRoundWindow(int currentRound, int maxRound)
    {
        InitializeComponent();
        // Only the maximum is set per call; the minimum of 1 is fixed in the XAML.
        NumRound.Value = currentRound;
        NumRound.Maximum = maxRound;
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        // An emptied field leaves Value null, so the dialog stays open until a round is entered.
        if (NumRound.Value is null) return;
        SelectedRound = (int)NumRound.Value;
        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

/*
 * Shows tournament players sorted by last name in a modal grid. Double-click or the Select button
 * stores the highlighted entry in SelectedPlayer and closes with DialogResult true; with no row
 * selected nothing happens, and Cancel closes with false.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Pribeno.Core.Models;

namespace Pribeno.WPF.Views
{
    public partial class PlayerPickerWindow : MahApps.Metro.Controls.MetroWindow
    {
        public TournamentPlayer? SelectedPlayer { get; private set; }

        public PlayerPickerWindow(List<TournamentPlayer> players)
        {
            InitializeComponent();
            // ToList builds a new sorted list, leaving the caller's list order unchanged.
            PickerGrid.ItemsSource = players.OrderBy(p => p.Player.LastName).ToList();
        }

        private void Select()
        {
            if (PickerGrid.SelectedItem is TournamentPlayer tp)
            {
                SelectedPlayer = tp;
                DialogResult   = true;
                Close();
            }
        }

        private void PickerGrid_DoubleClick(object sender, MouseButtonEventArgs e) => Select();
        private void BtnSelect_Click(object sender, RoutedEventArgs e) => Select();
        private void BtnCancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    }
}

using Pribeno.Core.Models;
using Pribeno.Data;
using Pribeno.WPF.Localization;
using System.Windows.Media;

namespace Pribeno.WPF.Views
{
    public class PlayerRow
    {
        private readonly TournamentPlayer _tp;
        private readonly AppDbContext _db;

        public int Id => _tp.Id;
        public int StartingRank => _tp.StartingRank;
        public Pribeno.Core.Models.Player Player => _tp.Player;

        public bool HasPaid
        {
            get => _tp.HasPaid;
            set => _tp.HasPaid = value;
        }

        public bool HasDwzProfile => _tp.Player.DwzId != null;

        public string DwzProfileTooltip => !HasDwzProfile
            ? LocalizationManager.T("Pl_Tip_NoDwzProfile")
            : LocalizationManager.T("");

        public bool HasClub => !string.IsNullOrEmpty(_tp.Player.Club);

        public string StatusDisplay
        {
            get
            {
                if (_tp.IsWithdrawn) return LocalizationManager.T("Pl_Status_Withdrawn");
                if (_tp.IsAbsent) return LocalizationManager.T("Pl_Status_Absent");
                return LocalizationManager.T("Pl_Status_Active");
            }
        }

        public System.Windows.Media.Brush StatusColor
        {
            get
            {
                if (_tp.IsWithdrawn) return new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(239, 68, 68));   // Rot
                if (_tp.IsAbsent) return new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(251, 146, 60));  // Orange
                return new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(52, 211, 153));  // Grün
            }
        }

        public PlayerRow(TournamentPlayer tp, AppDbContext db)
        {
            _tp = tp;
            _db = db;
        }
    }
}

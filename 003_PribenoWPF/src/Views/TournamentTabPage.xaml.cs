/*
 * Hosts a tab control whose content frame shows one page per tab, creating each page on first use
 * and caching it for later visits. The tournament mode is read once at construction and sets both
 * the tab headers and the routing. In team mode every tab goes to a single TeamPage that switches
 * its view by index. Knockout puts KnockoutPage on the third tab, and other modes put PairingsPage
 * there. Passing force builds a new page instead of reusing the cached one.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Pribeno.Core.Models;
using Pribeno.Data;

namespace Pribeno.WPF.Views
{
    public partial class TournamentTabPage : Page
    {
        private readonly AppDbContext _db;
        private readonly TournamentMode _mode;
        private bool _initialized;

        private OverviewTab?   _overviewTab;
        private PlayersPage?   _playersPage;
        private PairingsPage?  _pairingsPage;
        private KnockoutPage?  _knockoutPage;
        private TeamPage?      _teamPage;
        private StandingsPage? _standingsPage;

        public TournamentTabPage(AppDbContext db)
        {
            _db = db;
            // Takes the mode of the first tournament row; First throws if the table is empty.
            _mode = db.Tournaments.First().Mode;
            InitializeComponent();

            // Team-Modus: Tab-Header für "Mannschaften" anpassen & 4. Tab einblenden
            if (_mode == TournamentMode.Team)
            {
                TabPairings.Header    = "Mannschaften";
                TabStandings.Header   = "Runde";
                TabStandings.Visibility = Visibility.Visible;
                TabTeamExtra.Header     = "Tabelle";
                TabTeamExtra.Visibility = Visibility.Visible;
            }
            else if (_mode == TournamentMode.Knockout)
            {
                TabPairings.Header = "K.O.-Turnier";
            }

            // The flag is set only after setup, so selection changes raised during
            // InitializeComponent are ignored; the first tab is then loaded explicitly.
            _initialized = true;
            LoadTab(0, force: true);
        }

        public void SelectTab(int index)
        {
            // In team mode, index 2 is sent to the fourth tab; indexes outside the tab range are
            // ignored.
            if (_mode == TournamentMode.Team && index == 2) index = 3;
            if (index >= 0 && index < MainTabs.Items.Count)
                MainTabs.SelectedIndex = index;
        }

        /// <summary>
        /// Forcing a rebuild makes the selected page reload from the database instead of showing
        /// cached state.
        /// </summary>
        public void RefreshCurrentTab()
            => LoadTab(MainTabs.SelectedIndex, force: true);

        private void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_initialized) return;
            LoadTab(MainTabs.SelectedIndex);
        }

        private void LoadTab(int index, bool force = false)
        {
            // ── Team-Modus: separates Routing ──────────────────────────────
            if (_mode == TournamentMode.Team)
            {
                // Wir verwenden eine einzige TeamPage-Instanz; sie wird umgeschaltet.
                if (_teamPage == null || force)
                    _teamPage = new TeamPage(_db);

                // Mapping Tab-Index → TeamPage-View
                _teamPage.ShowView(index);
                // The same TeamPage instance is navigated to for every tab; only its view changes.
                TabContent.Navigate(_teamPage);
                return;
            }

            // ── Standardmodi ──────────────────────────────────────────────
            switch (index)
            {
                case 0:
                    // Cached overview and standings pages are reloaded before being shown, while
                    // cached players, pairings and knockout pages are shown unchanged.
                    if (_overviewTab == null || force)
                        _overviewTab = new OverviewTab(_db);
                    else
                        _overviewTab.Load();
                    TabContent.Navigate(_overviewTab);
                    break;

                case 1:
                    if (_playersPage == null || force)
                        _playersPage = new PlayersPage(_db);
                    TabContent.Navigate(_playersPage);
                    break;

                case 2:
                    if (_mode == TournamentMode.Knockout)
                    {
                        if (_knockoutPage == null || force)
                            _knockoutPage = new KnockoutPage(_db);
                        TabContent.Navigate(_knockoutPage);
                    }
                    else
                    {
                        if (_pairingsPage == null || force)
                            _pairingsPage = new PairingsPage(_db);
                        TabContent.Navigate(_pairingsPage);
                    }
                    break;

                case 3:
                    if (_standingsPage == null || force)
                        _standingsPage = new StandingsPage(_db);
                    else
                        _standingsPage.Refresh();
                    TabContent.Navigate(_standingsPage);
                    break;
            }
        }
    }
}

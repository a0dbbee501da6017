/*
 * Keeps the Orders page's period, paging and expense state and wires its lifecycle around three
 * dispatcher timers. The constructor sets the period to today and fills the rail; Loaded
 * subscribes to store changes and list resizes, fits the page size, loads the list and starts the
 * elapsed clock, and Unloaded stops the clock and fit timer and unsubscribes those handlers. The
 * search timer is the one debounce for both keystrokes and store changes.
 */
using System;
using evvoVik.Data;
using evvoVik.Models;

namespace evvoVik.Views
{
    public partial class OrdersView : System.Windows.Controls.UserControl
    {
        string _period = "today";
        string _from = "";
        string _to = "";
        string _expenseMode = "value";
        int _page = 1;
        /// <summary>
        /// Starting capacity only; SyncPageSize replaces it from the viewport, e.g. 422px gives
        /// floor((422 - 32) / 26) = 15 rows.
        /// </summary>
        int _pageSize = 15;

        /// <summary>
        /// Each restart pushes the reload another 250 ms out, so a burst ends in one load.
        /// </summary>
        readonly System.Windows.Threading.DispatcherTimer _searchTimer =
            new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        readonly System.Windows.Threading.DispatcherTimer _elapsedClock =
            new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        readonly System.Windows.Threading.DispatcherTimer _fitTimer =
            new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };

        public OrdersView()
        {
            InitializeComponent();
            OrderRail.Attach(this, () => LayoutRoot, () => 0, HistoryPanelTranslation, null);

            _elapsedClock.Tick += (_, _) =>
            {
                // Only the rail's rows tick; the main list is not touched here.
                foreach (var row in _historyRows) row.TickElapsed();
            };

            ApplyPeriod("today");
            RefreshSidePanel();

            _searchTimer.Tick += async (_, _) =>
            {
                _searchTimer.Stop();
                await LoadAsync();
            };

            _fitTimer.Tick += async (_, _) =>
            {
                _fitTimer.Stop();
                // Reload only when the capacity really changed, and from page 1, because old page
                // offsets no longer line up with the new size.
                if (SyncPageSize() && IsLoaded)
                {
                    _page = 1;
                    await LoadAsync();
                }
            };

            Loaded += async (_, _) =>
            {
                // Removing first keeps a repeated Loaded from subscribing twice.
                PosStore.Current.Changed -= OnStoreChanged;
                PosStore.Current.Changed += OnStoreChanged;
                OrderListScroll.SizeChanged -= OnListSizeChanged;
                OrderListScroll.SizeChanged += OnListSizeChanged;
                PaintBillEditColumns();
                SyncPageSize();
                await LoadAsync();
                _elapsedClock.Start();
            };

            Unloaded += (_, _) =>
            {
                _elapsedClock.Stop();
                _fitTimer.Stop();
                OrderListScroll.SizeChanged -= OnListSizeChanged;
                PosStore.Current.Changed -= OnStoreChanged;
            };
        }

        // The store changed: refresh the rail now, reload the list debounced.
        void OnStoreChanged()
        {
            // The rail repaints at once while the list reload waits on the shared debounce.
            RefreshSidePanel();
            _searchTimer.Stop();
            _searchTimer.Start();
        }
    }
}

/*
 * Builds the whole point-of-sale screen in code, with no markup: a category sidebar, a menu panel
 * with search, favourites and category card grids, a bill panel with customer fields, cart,
 * totals, payment and action buttons, and four modal overlays. InitializeComponent calls the four
 * Build methods, which create the controls, store them in the internal fields and wire their
 * events to the class's handlers, and then arranges the results into the root grid. Small helpers
 * such as Row, Docked, AmountRow, HintField, Sheet and Overlay keep the construction uniform. Menu
 * cards and cart lines come from FrameworkElementFactory templates that bind to the item
 * properties Name, Price, Note, Qty and LineTotal. Order matters: each Build method must run
 * before the layout code uses its panels, and ActionBar must exist before ActionButton adds
 * buttons to it.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using evvoVik.Bridge;
using evvoVik.Data;
using evvoVik.Models;
using evvoVik.Print;

namespace evvoVik.Views
{
    public partial class PointOfSaleView : UserControl
    {
        /// <summary>
        /// Font size of the name on every menu card, default 14.5. The card template reaches it
        /// through ViewBinding, so setting it on the view resizes all card names at once without
        /// rebuilding the template.
        /// </summary>
        public static readonly DependencyProperty CardNameFontProperty =
            DependencyProperty.Register(nameof(CardNameFont), typeof(double), typeof(PointOfSaleView), new PropertyMetadata(14.5));

        /// <summary>
        /// Font size of the price on every menu card, default 14.0, bound the same way as
        /// CardNameFont.
        /// </summary>
        public static readonly DependencyProperty CardPriceFontProperty =
            DependencyProperty.Register(nameof(CardPriceFont), typeof(double), typeof(PointOfSaleView), new PropertyMetadata(14.0));

        /// <summary>
        /// Root content of the view: column 0 holds PickupRail at its own width, column 1 holds the
        /// three-panel grid, and the four overlays span both columns.
        /// </summary>
        internal Grid SaleRoot;
        internal OpenOrderPanel PickupRail;
        /// <summary>
        /// The five columns of the inner layout grid: the sidebar and bill columns size to their
        /// content, the two gaps are fixed at 8, and the menu column takes whatever width is left.
        /// </summary>
        internal ColumnDefinition CatCol;
        internal ColumnDefinition CatGap;
        internal ColumnDefinition MenuCol;
        internal ColumnDefinition BillGap;
        internal ColumnDefinition BillCol;
        internal Border CatSidebar;
        internal TextBlock CatNavHead;
        internal Border MenuNavHost;
        internal ComboBox MenuNavList;
        internal ListBox CatNavList;
        /// <summary>
        /// Holds MenuBrowse and PayPreview in one grid cell, so only their Visibility decides which
        /// one is seen; PayPreview starts collapsed.
        /// </summary>
        internal Border MenuPanel;
        internal Grid MenuBrowse;
        internal TextBox MenuSearchBox;
        /// <summary>
        /// Suggestion dropdown opened under MenuSearchBox; its list is MenuSuggestList.
        /// </summary>
        internal Popup MenuPopup;
        internal ListBox MenuSuggestList;
        internal Border PickupMenuHost;
        internal ComboBox PickupMenuList;
        internal ComboBox CatSelect;
        internal ScrollViewer MenuScroll;
        internal StackPanel FavSection;
        internal TextBlock FavIcon;
        internal TextBlock FavTitle;
        internal TextBlock FavSub;
        internal ListBox FavGrid;
        internal Border FavDivider;
        internal TextBlock CatItemsIcon;
        internal TextBlock CatItemsTitle;
        internal Button CatPinBtn;
        internal TextBlock CatPinIcon;
        /// <summary>
        /// Three small buttons holding red, green and hot-pink dots, all wired to the same
        /// CatDot_Click handler.
        /// </summary>
        internal StackPanel CatDotBar;
        internal Ellipse CatDotRedMark;
        internal Ellipse CatDotGreenMark;
        internal Ellipse CatDotPinkMark;
        internal TextBlock CatItemsCount;
        internal ListBox CatItemsGrid;
        internal ScrollViewer PayPreview;
        internal Button PayAddItem;
        internal Border PayThermalFrame;
        internal StackPanel PayThermal;
        internal Border BillPanel;
        internal Border OrderTabs;
        internal UniformGrid OrderTabGrid;
        /// <summary>
        /// The three order-type tabs share the radio group "OrderType", so checking one unchecks
        /// the other two.
        /// </summary>
        internal RadioButton TabDineIn;
        internal RadioButton TabDelivery;
        internal RadioButton TabPickup;
        internal TextBlock CaptainOrderLabel;
        internal TextBox CustNameBox;
        internal TextBlock CustNameHint;
        internal TextBox CustPhoneBox;
        internal TextBlock CustPhoneHint;
        internal Grid AddressToggleRow;
        internal TextBox CustAddressBox;
        internal TextBlock CustAddressHint;
        internal Border CartHead;
        internal ScrollViewer CartScroll;
        internal ListBox CartList;
        internal StackPanel CartEmpty;
        internal Image CartEmptyPlate;
        internal Button FootToggle;
        internal TextBlock FootArrow;
        internal StackPanel FootAdjust;
        internal Button DiscOpen;
        internal TextBlock DiscNameText;
        internal TextBlock DiscAmountText;
        internal Grid TaxPanel;
        internal ComboBox TaxSelect;
        internal TextBox TenderGive;
        internal TextBox TenderReturn;
        internal TextBox TenderTotal;
        internal StackPanel BillFootBody;
        internal ToggleButton SplitBtn;
        internal StackPanel RoundOffLine;
        internal TextBlock RoundOffText;
        internal TextBlock SubtotalLabel;
        internal TextBlock SubtotalAmount;
        internal TextBlock OfferDiscLabel;
        internal TextBlock OfferDiscAmount;
        internal TextBlock TotalLabel;
        internal TextBlock TotalAmount;
        internal TextBlock TaxAmountLabel;
        internal TextBlock TaxAmount;
        internal StackPanel GstSplit;
        internal TextBlock CgstLabel;
        internal TextBlock CgstAmount;
        internal TextBlock SgstLabel;
        internal TextBlock SgstAmount;
        internal TextBlock FinalLabel;
        internal TextBlock FinalAmount;
        internal UniformGrid PaymentPanel;
        /// <summary>
        /// Cash, Card, Due, Other and the UPI button in MorePanel all share the radio group
        /// "PayMode", so they exclude each other even though UPI sits in another panel.
        /// </summary>
        internal RadioButton PayCash;
        internal RadioButton PayCard;
        internal RadioButton PayDue;
        internal RadioButton PayOther;
        internal ToggleButton MoreOptBtn;
        internal StackPanel MorePanel;
        internal RadioButton PayUpi;
        internal WrapPanel OffersRow;
        internal CheckBox ActPay;
        internal CheckBox CashOnDeliveryBox;
        internal Grid ActionBar;
        /// <summary>
        /// Columns 1 and 3 of ActionBar, which hold the KOT and "KOT &amp; Print" buttons; the
        /// other three ActionBar columns are not kept as fields.
        /// </summary>
        internal ColumnDefinition KotCol;
        internal ColumnDefinition KotPrintCol;
        internal Button ActSave;
        internal Button ActSecondary;
        internal Button ActPrimary;
        internal Button ActKotPrint;
        internal Button ActHold;
        /// <summary>
        /// Each overlay starts collapsed and, once shown, dims the whole view and centres a white
        /// sheet over it.
        /// </summary>
        internal Grid VariantOverlay;
        internal TextBlock VariantItemName;
        internal ItemsControl VariantList;
        internal Grid NoteOverlay;
        internal TextBlock NoteTitle;
        internal TextBox NoteInput;
        internal WrapPanel NoteChips;
        internal Grid EditOverlay;
        internal TextBox EditNameBox;
        internal TextBox EditPriceBox;
        internal Grid DiscOverlay;
        internal ComboBox DiscScope;
        internal TextBox DiscReason;
        internal RadioButton DiscTypePct;
        internal RadioButton DiscTypeFixed;
        internal TextBox DiscValue;
        internal TextBox DiscCoupon;
        internal TextBlock DiscCouponHint;

        /// <summary>
        /// Hooks the view-level size, key and mouse events, builds the four areas, then lays them
        /// out and sets Content.
        /// </summary>
        private void InitializeComponent()
        {
            SizeChanged += PointOfSaleView_SizeChanged;
            PreviewKeyDown += PointOfSaleView_PreviewKeyDown;
            PreviewMouseDown += PointOfSaleView_PreviewMouseDown;

            BuildCategorySidebar();
            BuildMenuPanel();
            BuildBillPanel();
            BuildOverlays();

            CatCol = new ColumnDefinition { Width = GridLength.Auto };
            CatGap = new ColumnDefinition { Width = new GridLength(8) };
            MenuCol = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
            BillGap = new ColumnDefinition { Width = new GridLength(8) };
            BillCol = new ColumnDefinition { Width = GridLength.Auto };

            var columns = new Grid();
            columns.ColumnDefinitions.Add(CatCol);
            columns.ColumnDefinitions.Add(CatGap);
            columns.ColumnDefinitions.Add(MenuCol);
            columns.ColumnDefinitions.Add(BillGap);
            columns.ColumnDefinitions.Add(BillCol);
            Grid.SetColumn(CatSidebar, 0);
            Grid.SetColumn(MenuPanel, 2);
            Grid.SetColumn(BillPanel, 4);
            columns.Children.Add(CatSidebar);
            columns.Children.Add(MenuPanel);
            columns.Children.Add(BillPanel);

            PickupRail = new OpenOrderPanel();

            SaleRoot = new Grid();
            SaleRoot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            SaleRoot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            SaleRoot.Children.Add(PickupRail);
            Grid.SetColumn(columns, 1);
            SaleRoot.Children.Add(columns);
            foreach (var overlay in new[] { VariantOverlay, NoteOverlay, EditOverlay, DiscOverlay })
            {
                Grid.SetColumnSpan(overlay, 2);
                SaleRoot.Children.Add(overlay);
            }

            Content = SaleRoot;
        }

        /// <summary>
        /// Header text and menu combo box are docked at the top; CatNavList is added last without a
        /// dock, so the DockPanel's last-child fill gives it all the remaining height.
        /// </summary>
        private void BuildCategorySidebar()
        {
            CatNavHead = new TextBlock { Text = "Categories", FontWeight = FontWeights.SemiBold, Margin = new Thickness(8) };

            MenuNavList = new ComboBox();
            MenuNavHost = new Border { Child = MenuNavList, Margin = new Thickness(8, 0, 8, 8) };

            CatNavList = new ListBox { BorderThickness = new Thickness(0) };
            CatNavList.SelectionChanged += CatNavList_SelectionChanged;
            CatNavList.PreviewKeyDown += CatNavList_PreviewKeyDown;

            var sideDock = new DockPanel();
            Docked(sideDock, CatNavHead, Dock.Top);
            Docked(sideDock, MenuNavHost, Dock.Top);
            sideDock.Children.Add(CatNavList);

            CatSidebar = new Border { Child = sideDock };
        }

        /// <summary>
        /// Creates the search row, the scrolling favourites and category card grids, and the hidden
        /// payment preview, all layered inside MenuPanel.
        /// </summary>
        private void BuildMenuPanel()
        {
            MenuSearchBox = new TextBox { MinWidth = 200 };
            MenuSearchBox.TextChanged += MenuSearchBox_TextChanged;
            MenuSearchBox.PreviewKeyDown += MenuSearchBox_PreviewKeyDown;

            MenuSuggestList = new ListBox { BorderThickness = new Thickness(0) };
            MenuSuggestList.MouseLeftButtonUp += MenuSuggestList_MouseLeftButtonUp;

            // StaysOpen = false closes the popup when the user clicks outside it. The popup shows
            // in its own window below the search box, so it takes no space inside searchHost.
            MenuPopup = new Popup
            {
                PlacementTarget = MenuSearchBox,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                Child = new Border
                {
                    Background = Brushes.White,
                    BorderBrush = Brushes.LightGray,
                    BorderThickness = new Thickness(1),
                    Child = MenuSuggestList
                }
            };

            var searchHost = new Grid();
            searchHost.Children.Add(MenuSearchBox);
            searchHost.Children.Add(MenuPopup);

            // Collapsed at start, so only CatSelect shows to the right of the search box until
            // this host's Visibility changes.
            PickupMenuList = new ComboBox { MinWidth = 140 };
            PickupMenuHost = new Border { Child = PickupMenuList, Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Collapsed };

            CatSelect = new ComboBox { MinWidth = 140, Margin = new Thickness(8, 0, 0, 0) };
            CatSelect.SelectionChanged += CatSelect_SelectionChanged;

            // CatSelect is docked Right first, so it takes the outer right edge and PickupMenuHost
            // sits to its left; searchHost, added undocked last, fills the rest of the row.
            var searchRow = new DockPanel { Margin = new Thickness(8) };
            Docked(searchRow, CatSelect, Dock.Right);
            Docked(searchRow, PickupMenuHost, Dock.Right);
            searchRow.Children.Add(searchHost);

            FavIcon = new TextBlock { Text = "★", Margin = new Thickness(0, 0, 6, 0) };
            FavTitle = new TextBlock { Text = "Favourites", FontWeight = FontWeights.SemiBold };
            FavSub = new TextBlock { Foreground = Brushes.Gray, Margin = new Thickness(6, 0, 0, 0) };
            // FavGrid and CatItemsGrid use the same card template. PreviewMouseLeftButtonUp
            // tunnels, so the grid's handler runs before any element inside a card, including the
            // card's own buttons, sees the release.
            FavGrid = CreateCardGrid();
            FavGrid.PreviewMouseLeftButtonUp += FavGrid_MouseUp;
            FavGrid.PreviewKeyDown += FavGrid_PreviewKeyDown;

            FavSection = new StackPanel();
            FavSection.Children.Add(Row(FavIcon, FavTitle, FavSub));
            FavSection.Children.Add(FavGrid);

            FavDivider = new Border { Height = 1, Background = Brushes.LightGray, Margin = new Thickness(0, 8, 0, 8) };

            // Header row for the category card grid: icon, title, pin button, colour dots and item
            // count, placed left to right by Row.
            CatItemsIcon = new TextBlock { Margin = new Thickness(0, 0, 6, 0) };
            CatItemsTitle = new TextBlock { FontWeight = FontWeights.SemiBold };
            CatPinIcon = new TextBlock { Text = "📌" };
            CatPinBtn = new Button { Content = CatPinIcon, Margin = new Thickness(6, 0, 0, 0) };
            CatPinBtn.Click += CatPin_Click;

            CatDotRedMark = new Ellipse { Width = 10, Height = 10, Fill = Brushes.Red };
            CatDotGreenMark = new Ellipse { Width = 10, Height = 10, Fill = Brushes.Green };
            CatDotPinkMark = new Ellipse { Width = 10, Height = 10, Fill = Brushes.HotPink };
            CatDotBar = Row(DotButton(CatDotRedMark), DotButton(CatDotGreenMark), DotButton(CatDotPinkMark));
            // Row gives every row a 0,2,0,2 margin; this line replaces it so the dot bar gets a 6
            // left gap instead.
            CatDotBar.Margin = new Thickness(6, 0, 0, 0);

            CatItemsCount = new TextBlock { Foreground = Brushes.Gray, Margin = new Thickness(6, 0, 0, 0) };

            CatItemsGrid = CreateCardGrid();
            CatItemsGrid.PreviewMouseLeftButtonUp += CatItemsGrid_MouseUp;
            CatItemsGrid.PreviewKeyDown += CatItemsGrid_PreviewKeyDown;

            var menuStack = new StackPanel { Margin = new Thickness(8, 0, 8, 8) };
            menuStack.Children.Add(FavSection);
            menuStack.Children.Add(FavDivider);
            menuStack.Children.Add(Row(CatItemsIcon, CatItemsTitle, CatPinBtn, CatDotBar, CatItemsCount));
            menuStack.Children.Add(CatItemsGrid);

            // Favourites, divider, category header and category cards sit in one vertical stack,
            // so they all scroll together in this single ScrollViewer.
            MenuScroll = new ScrollViewer { Content = menuStack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

            // Row 0 sizes to the search row; row 1 takes the remaining height for the scrolling
            // cards.
            MenuBrowse = new Grid();
            MenuBrowse.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            MenuBrowse.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            MenuBrowse.Children.Add(searchRow);
            Grid.SetRow(MenuScroll, 1);
            MenuBrowse.Children.Add(MenuScroll);

            PayAddItem = new Button { Content = "+ Add Item", Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Left };
            PayAddItem.Click += PayAddItem_Click;

            // PayThermal starts empty; its frame is a white, centred block with 12 padding, so it
            // keeps only its content's width.
            PayThermal = new StackPanel();
            PayThermalFrame = new Border
            {
                Child = PayThermal,
                Background = Brushes.White,
                Padding = new Thickness(12),
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var previewStack = new StackPanel();
            previewStack.Children.Add(PayAddItem);
            previewStack.Children.Add(PayThermalFrame);

            // Starts collapsed, so MenuBrowse is what shows in the menu panel at first.
            PayPreview = new ScrollViewer
            {
                Content = previewStack,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Visibility = Visibility.Collapsed
            };

            var menuHost = new Grid();
            menuHost.Children.Add(MenuBrowse);
            menuHost.Children.Add(PayPreview);

            MenuPanel = new Border { Child = menuHost };
        }

        /// <summary>
        /// Builds the order tabs, customer fields, cart, totals footer, payment options and action
        /// bar, docked into BillPanel.
        /// </summary>
        private void BuildBillPanel()
        {
            TabDineIn = OrderTab("Dine In");
            TabDelivery = OrderTab("Delivery");
            TabPickup = OrderTab("Pickup");
            // One row, so the three tabs split the width into equal thirds.
            OrderTabGrid = new UniformGrid { Rows = 1 };
            OrderTabGrid.Children.Add(TabDineIn);
            OrderTabGrid.Children.Add(TabDelivery);
            OrderTabGrid.Children.Add(TabPickup);
            OrderTabs = new Border { Child = OrderTabGrid, Margin = new Thickness(0, 0, 0, 6) };

            CaptainOrderLabel = new TextBlock { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 6) };

            // Name, phone and address boxes share the hint and focus handlers set in CustomerBox;
            // name and phone also get their own key handlers, address does not.
            CustNameBox = CustomerBox();
            CustNameBox.PreviewKeyDown += CustNameBox_PreviewKeyDown;
            CustNameHint = Hint("Customer name");

            CustPhoneBox = CustomerBox();
            CustPhoneBox.PreviewKeyDown += CustPhoneBox_PreviewKeyDown;
            CustPhoneHint = Hint("Phone");

            CustAddressBox = CustomerBox();
            CustAddressHint = Hint("Delivery address");
            AddressToggleRow = HintField(CustAddressBox, CustAddressHint);
            // The address row starts collapsed, so row 1 of customerGrid (an Auto row) takes no
            // height until it is shown.
            AddressToggleRow.Visibility = Visibility.Collapsed;

            // Two default columns split the width equally: name sits in column 0, phone in column
            // 1, and the address row spans both in row 1.
            var customerGrid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            customerGrid.ColumnDefinitions.Add(new ColumnDefinition());
            customerGrid.ColumnDefinitions.Add(new ColumnDefinition());
            customerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            customerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var nameField = HintField(CustNameBox, CustNameHint);
            var phoneField = HintField(CustPhoneBox, CustPhoneHint);
            Grid.SetColumn(phoneField, 1);
            Grid.SetRow(AddressToggleRow, 1);
            Grid.SetColumnSpan(AddressToggleRow, 2);
            customerGrid.Children.Add(nameField);
            customerGrid.Children.Add(phoneField);
            customerGrid.Children.Add(AddressToggleRow);

            // Column captions for the cart, with fixed widths of 180 and 80 and the amount caption
            // taking the rest.
            CartHead = new Border
            {
                Padding = new Thickness(4),
                Child = Row(new TextBlock { Text = "Item", Width = 180 },
                            new TextBlock { Text = "Qty", Width = 80 },
                            new TextBlock { Text = "Amount" })
            };

            // HorizontalContentAlignment Stretch makes each cart line's container as wide as the
            // list, not just as wide as its content.
            CartList = new ListBox
            {
                ItemTemplate = CreateCartLineTemplate(),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                BorderThickness = new Thickness(0)
            };
            CartList.PreviewKeyDown += CartList_PreviewKeyDown;

            // CartEmpty shares a cell with CartList and is added after it, so it draws on top
            // whenever it is visible. No image source is set here.
            CartEmptyPlate = new Image { Width = 96, Height = 96 };
            CartEmpty = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            CartEmpty.Children.Add(CartEmptyPlate);
            CartEmpty.Children.Add(new TextBlock { Text = "Cart is empty", Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center });

            var cartHost = new Grid();
            cartHost.Children.Add(CartList);
            cartHost.Children.Add(CartEmpty);

            // Cart list and empty-state panel scroll as one unit inside this ScrollViewer.
            CartScroll = new ScrollViewer { Content = cartHost, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            CartScroll.ScrollChanged += CartScroll_ScrollChanged;

            // FootToggle shows an up arrow. FootAdjust, the discount, tax and tender controls,
            // starts collapsed.
            FootArrow = new TextBlock { Text = "▲", HorizontalAlignment = HorizontalAlignment.Center };
            FootToggle = new Button { Content = FootArrow, HorizontalContentAlignment = HorizontalAlignment.Stretch };
            FootToggle.Click += FootToggle_Click;

            DiscNameText = new TextBlock { Text = "Discount" };
            DiscAmountText = new TextBlock { Margin = new Thickness(8, 0, 0, 0) };
            DiscOpen = new Button { Content = Row(DiscNameText, DiscAmountText), HorizontalContentAlignment = HorizontalAlignment.Left };
            DiscOpen.Click += DiscOpen_Click;

            TaxSelect = new ComboBox { MinWidth = 120 };
            TaxSelect.SelectionChanged += TaxSelect_SelectionChanged;
            TaxPanel = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            TaxPanel.Children.Add(TaxSelect);

            // Only TenderGive accepts typing and raises TextChanged; TenderReturn and TenderTotal
            // are read-only, so they change only from code.
            TenderGive = new TextBox { MinWidth = 80 };
            TenderGive.TextChanged += TenderGive_TextChanged;
            TenderReturn = new TextBox { MinWidth = 80, IsReadOnly = true, Margin = new Thickness(6, 0, 0, 0) };
            TenderTotal = new TextBox { MinWidth = 80, IsReadOnly = true, Margin = new Thickness(6, 0, 0, 0) };

            FootAdjust = new StackPanel { Visibility = Visibility.Collapsed };
            FootAdjust.Children.Add(DiscOpen);
            FootAdjust.Children.Add(TaxPanel);
            FootAdjust.Children.Add(Row(TenderGive, TenderReturn, TenderTotal));

            SplitBtn = new ToggleButton { Content = "Split", HorizontalAlignment = HorizontalAlignment.Right };
            SplitBtn.Click += Split_Click;

            // Round-off line starts collapsed; RoundOffText has no text yet.
            RoundOffText = new TextBlock { Foreground = Brushes.Gray };
            RoundOffLine = Row(RoundOffText);
            RoundOffLine.Visibility = Visibility.Collapsed;

            // Label and amount pairs for the totals; every amount TextBlock starts empty until
            // code fills it.
            SubtotalLabel = new TextBlock { Text = "Subtotal" };
            SubtotalAmount = new TextBlock();
            OfferDiscLabel = new TextBlock { Text = "Discount" };
            OfferDiscAmount = new TextBlock();
            TotalLabel = new TextBlock { Text = "Total" };
            TotalAmount = new TextBlock();
            TaxAmountLabel = new TextBlock { Text = "Tax" };
            TaxAmount = new TextBlock();
            CgstLabel = new TextBlock { Text = "CGST" };
            CgstAmount = new TextBlock();
            SgstLabel = new TextBlock { Text = "SGST" };
            SgstAmount = new TextBlock();
            FinalLabel = new TextBlock { Text = "Grand Total", FontWeight = FontWeights.Bold };
            FinalAmount = new TextBlock { FontWeight = FontWeights.Bold };

            // CGST and SGST rows are grouped in one panel, so both can be shown or hidden
            // together.
            GstSplit = new StackPanel();
            GstSplit.Children.Add(AmountRow(CgstLabel, CgstAmount));
            GstSplit.Children.Add(AmountRow(SgstLabel, SgstAmount));

            // Top-to-bottom order of the totals: split button, round-off, subtotal, offer
            // discount, total, tax, the GST split, then the grand total in bold.
            BillFootBody = new StackPanel();
            BillFootBody.Children.Add(SplitBtn);
            BillFootBody.Children.Add(RoundOffLine);
            BillFootBody.Children.Add(AmountRow(SubtotalLabel, SubtotalAmount));
            BillFootBody.Children.Add(AmountRow(OfferDiscLabel, OfferDiscAmount));
            BillFootBody.Children.Add(AmountRow(TotalLabel, TotalAmount));
            BillFootBody.Children.Add(AmountRow(TaxAmountLabel, TaxAmount));
            BillFootBody.Children.Add(GstSplit);
            BillFootBody.Children.Add(AmountRow(FinalLabel, FinalAmount));

            PayCash = PayOption("Cash");
            PayCard = PayOption("Card");
            PayDue = PayOption("Due");
            PayOther = PayOption("Other");
            PaymentPanel = new UniformGrid { Rows = 1, Margin = new Thickness(0, 6, 0, 0) };
            PaymentPanel.Children.Add(PayCash);
            PaymentPanel.Children.Add(PayCard);
            PaymentPanel.Children.Add(PayDue);
            PaymentPanel.Children.Add(PayOther);

            // Checking and unchecking both go to MoreOpt_Changed. MorePanel, holding UPI and the
            // offers row, starts collapsed.
            MoreOptBtn = new ToggleButton { Content = "More" };
            MoreOptBtn.Checked += MoreOpt_Changed;
            MoreOptBtn.Unchecked += MoreOpt_Changed;

            PayUpi = PayOption("UPI");
            OffersRow = new WrapPanel();
            MorePanel = new StackPanel { Visibility = Visibility.Collapsed };
            MorePanel.Children.Add(PayUpi);
            MorePanel.Children.Add(OffersRow);

            var cancel = ClickButton("Cancel", ActCancel_Click);

            // The Paid and cash-on-delivery boxes are wired to Checked only.
            ActPay = new CheckBox { Content = "Paid", Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            ActPay.Checked += ActPay_Checked;

            CashOnDeliveryBox = new CheckBox { Content = "Cash on delivery", Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            CashOnDeliveryBox.Checked += CashOnDelivery_Checked;

            // ActionBar must exist before the ActionButton calls below, because each call adds its
            // button to ActionBar.Children. All five columns use the default 1* width, so each
            // button gets one fifth of the bar.
            KotCol = new ColumnDefinition();
            KotPrintCol = new ColumnDefinition();
            ActionBar = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            ActionBar.ColumnDefinitions.Add(new ColumnDefinition());
            ActionBar.ColumnDefinitions.Add(KotCol);
            ActionBar.ColumnDefinitions.Add(new ColumnDefinition());
            ActionBar.ColumnDefinitions.Add(KotPrintCol);
            ActionBar.ColumnDefinitions.Add(new ColumnDefinition());
            // Column indices must follow the column order above: Save 0, KOT 1 (KotCol), Print 2,
            // KOT & Print 3 (KotPrintCol), Hold 4.
            ActSave = ActionButton("Save", ActSave_Click, 0);
            ActSecondary = ActionButton("KOT", ActSecondary_Click, 1);
            ActPrimary = ActionButton("Print", ActPrimary_Click, 2);
            ActKotPrint = ActionButton("KOT & Print", ActKotPrint_Click, 3);
            ActHold = ActionButton("Hold", ActCancel_Click, 4);

            // Footer order, top to bottom: toggle, adjustments, totals, payment modes, the
            // More/Cancel/Paid/COD row, then the More panel.
            var footer = new StackPanel();
            footer.Children.Add(FootToggle);
            footer.Children.Add(FootAdjust);
            footer.Children.Add(BillFootBody);
            footer.Children.Add(PaymentPanel);
            footer.Children.Add(Row(MoreOptBtn, cancel, ActPay, CashOnDeliveryBox));
            footer.Children.Add(MorePanel);

            // Top docks stack in the order added. ActionBar is docked Bottom before footer, so it
            // sits at the very bottom with the footer above it, and CartScroll, added last, fills
            // the middle.
            var billDock = new DockPanel { Margin = new Thickness(8) };
            Docked(billDock, OrderTabs, Dock.Top);
            Docked(billDock, CaptainOrderLabel, Dock.Top);
            Docked(billDock, customerGrid, Dock.Top);
            Docked(billDock, CartHead, Dock.Top);
            Docked(billDock, ActionBar, Dock.Bottom);
            Docked(billDock, footer, Dock.Bottom);
            billDock.Children.Add(CartScroll);

            // MinWidth 360 stops the Auto bill column from shrinking below 360.
            BillPanel = new Border { Child = billDock, MinWidth = 360 };
        }

        /// <summary>
        /// Every overlay is Overlay(Sheet(...)): a hidden dimming layer around a centred white card
        /// whose children stack vertically in the order given.
        /// </summary>
        private void BuildOverlays()
        {
            VariantItemName = new TextBlock { FontWeight = FontWeights.SemiBold, FontSize = 16 };
            VariantList = new ItemsControl();
            VariantOverlay = Overlay(Sheet(VariantItemName, VariantList,
                Row(ClickButton("Cancel", VariantCancel_Click), ClickButton("Add", VariantConfirm_Click))));

            NoteTitle = new TextBlock { FontWeight = FontWeights.SemiBold, FontSize = 16 };
            // AcceptsReturn = false means Enter does not insert a line break in the note text.
            NoteInput = new TextBox { MinWidth = 280, AcceptsReturn = false };
            NoteInput.PreviewKeyDown += NoteInput_PreviewKeyDown;
            NoteChips = new WrapPanel();
            NoteOverlay = Overlay(Sheet(NoteTitle, NoteInput, NoteChips,
                Row(ClickButton("Cancel", NoteCancel_Click), ClickButton("Save", NoteSave_Click))));

            EditNameBox = new TextBox { MinWidth = 240 };
            EditPriceBox = new TextBox { MinWidth = 120 };
            EditOverlay = Overlay(Sheet(new TextBlock { Text = "Name" }, EditNameBox,
                new TextBlock { Text = "Price" }, EditPriceBox,
                Row(ClickButton("Cancel", EditCancel_Click), ClickButton("Save", EditSave_Click))));

            DiscScope = new ComboBox { MinWidth = 200 };
            DiscScope.SelectionChanged += DiscScope_SelectionChanged;
            DiscReason = new TextBox { MinWidth = 200 };
            // The two discount-type buttons share the group "DiscType", so only one of percent or
            // fixed can be checked.
            DiscTypePct = new RadioButton { Content = "%", GroupName = "DiscType", Margin = new Thickness(0, 0, 8, 0) };
            DiscTypeFixed = new RadioButton { Content = "Fixed", GroupName = "DiscType" };
            DiscValue = new TextBox { MinWidth = 120 };
            DiscCoupon = new TextBox { MinWidth = 160 };
            DiscCouponHint = new TextBlock { Foreground = Brushes.Gray };

            // Discount sheet order: scope, reason, type, value, coupon row with Clear and Apply,
            // coupon hint, then Clear and Save.
            var discSheet = Sheet(DiscScope, DiscReason, Row(DiscTypePct, DiscTypeFixed), DiscValue,
                Row(DiscCoupon, ClickButton("Clear", DiscCouponClear_Click), ClickButton("Apply", DiscCouponApply_Click)),
                DiscCouponHint,
                Row(ClickButton("Clear", DiscClear_Click), ClickButton("Save", DiscSave_Click)));
            // MouseLeftButtonDown bubbles from the sheet up to DiscOverlay, so for clicks inside
            // the sheet this handler runs before the overlay's own.
            discSheet.MouseLeftButtonDown += DiscSheet_MouseDown;

            DiscOverlay = Overlay(discSheet);
            // A click on the dimmed area of the discount overlay runs DiscCancel_Click; the
            // overlay's non-null background is what lets it receive those clicks.
            DiscOverlay.MouseLeftButtonDown += DiscCancel_Click;
        }

        /// <summary>
        /// Cards wrap in a WrapPanel. Turning off the horizontal scroll bar gives the panel a
        /// bounded width, so it breaks into rows instead of one long line. Example: each card is
        /// 140 wide plus 4+4 margin, 148 in all, so 600 of width fits 4 cards per row (592).
        /// </summary>
        private ListBox CreateCardGrid()
        {
            var grid = new ListBox
            {
                ItemTemplate = CreateMenuCardTemplate(),
                ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel))),
                BorderThickness = new Thickness(0)
            };
            ScrollViewer.SetHorizontalScrollBarVisibility(grid, ScrollBarVisibility.Disabled);
            return grid;
        }

        /// <summary>
        /// Each card stacks the bound Name (wrapping), the bound Price, and two buttons that call
        /// LooseSale_Click and FavToggle_Click. The two text sizes follow the view's card font
        /// properties.
        /// </summary>
        private DataTemplate CreateMenuCardTemplate()
        {
            var name = new FrameworkElementFactory(typeof(TextBlock));
            name.SetBinding(TextBlock.TextProperty, new Binding("Name"));
            name.SetBinding(TextBlock.FontSizeProperty, ViewBinding(CardNameFontProperty));
            name.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);

            var price = new FrameworkElementFactory(typeof(TextBlock));
            price.SetBinding(TextBlock.TextProperty, new Binding("Price"));
            price.SetBinding(TextBlock.FontSizeProperty, ViewBinding(CardPriceFontProperty));

            var buttons = new FrameworkElementFactory(typeof(StackPanel));
            buttons.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            buttons.AppendChild(TemplateButton("⚖", LooseSale_Click));
            buttons.AppendChild(TemplateButton("☆", FavToggle_Click));

            var card = new FrameworkElementFactory(typeof(StackPanel));
            card.SetValue(FrameworkElement.WidthProperty, 140.0);
            card.SetValue(FrameworkElement.MarginProperty, new Thickness(4));
            card.AppendChild(name);
            card.AppendChild(price);
            card.AppendChild(buttons);

            return new DataTemplate { VisualTree = card };
        }

        /// <summary>
        /// One horizontal cart line: name trimmed to 160 with an ellipsis, the note button, "+
        /// Note", loose-sale, −, qty, +, line total and remove. Every button carries the line's
        /// item in its Tag.
        /// </summary>
        private DataTemplate CreateCartLineTemplate()
        {
            var name = new FrameworkElementFactory(typeof(TextBlock));
            name.SetBinding(TextBlock.TextProperty, new Binding("Name"));
            name.SetValue(FrameworkElement.WidthProperty, 160.0);
            name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);

            // The Note binding takes the place of the null content set in TemplateButton, so the
            // button shows the line's note text.
            var noteText = TemplateButton(null, NoteLabel_Click);
            noteText.SetBinding(ContentControl.ContentProperty, new Binding("Note"));

            var qty = new FrameworkElementFactory(typeof(TextBlock));
            qty.SetBinding(TextBlock.TextProperty, new Binding("Qty"));
            qty.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 4, 0));
            qty.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

            var amount = new FrameworkElementFactory(typeof(TextBlock));
            amount.SetBinding(TextBlock.TextProperty, new Binding("LineTotal"));
            amount.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 8, 0));
            amount.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

            var line = new FrameworkElementFactory(typeof(StackPanel));
            line.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            line.AppendChild(name);
            line.AppendChild(noteText);
            line.AppendChild(TemplateButton("+ Note", NoteLabel_Click));
            line.AppendChild(TemplateButton("⚖", CartLoose_Click));
            line.AppendChild(TemplateButton("−", QtyDec_Click));
            line.AppendChild(qty);
            line.AppendChild(TemplateButton("+", QtyInc_Click));
            line.AppendChild(amount);
            line.AppendChild(TemplateButton("✕", CartRemove_Click));

            return new DataTemplate { VisualTree = line };
        }

        /// <summary>
        /// A Binding with no path binds Tag to the DataContext, which is the item this card or line
        /// shows, so a click handler can get the item from the sender's Tag. AddHandler on the
        /// factory attaches the handler to every button the template creates.
        /// </summary>
        private static FrameworkElementFactory TemplateButton(string text, RoutedEventHandler handler)
        {
            var button = new FrameworkElementFactory(typeof(Button));
            button.SetValue(ContentControl.ContentProperty, text);
            button.SetBinding(FrameworkElement.TagProperty, new Binding());
            button.AddHandler(ButtonBase.ClickEvent, handler);
            return button;
        }

        /// <summary>
        /// Finds the nearest PointOfSaleView up the visual tree and reads the given dependency
        /// property from it, so template elements follow the view's font properties without any
        /// code-behind.
        /// </summary>
        private static Binding ViewBinding(DependencyProperty property) => new Binding
        {
            Path = new PropertyPath(property),
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(PointOfSaleView), 1)
        };

        /// <summary>
        /// Wraps one dot in a button; all three dot buttons send clicks to CatDot_Click.
        /// </summary>
        private Button DotButton(Ellipse mark)
        {
            var button = new Button { Content = mark, Margin = new Thickness(2, 0, 2, 0) };
            button.Click += CatDot_Click;
            return button;
        }

        /// <summary>
        /// Creates an order-type tab in the group "OrderType"; checking any tab runs
        /// OrderType_Checked.
        /// </summary>
        private RadioButton OrderTab(string text)
        {
            var tab = new RadioButton { Content = text, GroupName = "OrderType" };
            tab.Checked += OrderType_Checked;
            return tab;
        }

        /// <summary>
        /// Payment options attach no handler; only their shared group "PayMode" links them.
        /// </summary>
        private static RadioButton PayOption(string text) => new RadioButton { Content = text, GroupName = "PayMode" };

        /// <summary>
        /// Each customer box raises Hint_TextChanged on edits and CustField_FocusChanged on both
        /// gaining and losing focus.
        /// </summary>
        private TextBox CustomerBox()
        {
            var box = new TextBox { Margin = new Thickness(2) };
            box.TextChanged += Hint_TextChanged;
            box.GotFocus += CustField_FocusChanged;
            box.LostFocus += CustField_FocusChanged;
            return box;
        }

        /// <summary>
        /// IsHitTestVisible = false lets clicks on the hint text pass through to the TextBox
        /// beneath it.
        /// </summary>
        private static TextBlock Hint(string text) => new TextBlock
        {
            Text = text,
            Foreground = Brushes.Gray,
            IsHitTestVisible = false,
            Margin = new Thickness(6, 4, 0, 0)
        };

        /// <summary>
        /// Box and hint share one grid cell, and the hint is added second so it draws over the box.
        /// </summary>
        private static Grid HintField(TextBox box, TextBlock hint)
        {
            var field = new Grid();
            field.Children.Add(box);
            field.Children.Add(hint);
            return field;
        }

        /// <summary>
        /// Creates a click button, places it in the given ActionBar column and adds it to
        /// ActionBar, which must already exist.
        /// </summary>
        private Button ActionButton(string text, RoutedEventHandler handler, int column)
        {
            var button = ClickButton(text, handler);
            Grid.SetColumn(button, column);
            ActionBar.Children.Add(button);
            return button;
        }

        private static Button ClickButton(string text, RoutedEventHandler handler)
        {
            var button = new Button { Content = text, Margin = new Thickness(2), Padding = new Thickness(8, 4, 8, 4) };
            button.Click += handler;
            return button;
        }

        /// <summary>
        /// Children go left to right in the order passed, with a 2 margin above and below the row.
        /// </summary>
        private static StackPanel Row(params UIElement[] children)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            foreach (var child in children) row.Children.Add(child);
            return row;
        }

        /// <summary>
        /// The amount is docked Right first, so it sits at the right edge, and the undocked label
        /// fills the rest on the left.
        /// </summary>
        private static DockPanel AmountRow(TextBlock label, TextBlock amount)
        {
            var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
            Docked(row, amount, Dock.Right);
            row.Children.Add(label);
            return row;
        }

        /// <summary>
        /// Sets the dock before adding the element, so the DockPanel lays it out at that edge in
        /// the order it was added.
        /// </summary>
        private static void Docked(DockPanel panel, UIElement element, Dock dock)
        {
            DockPanel.SetDock(element, dock);
            panel.Children.Add(element);
        }

        /// <summary>
        /// Centred alignment keeps the card at its content size inside the overlay instead of
        /// stretching it to full size.
        /// </summary>
        private static Border Sheet(params UIElement[] children)
        {
            var stack = new StackPanel();
            foreach (var child in children) stack.Children.Add(child);
            return new Border
            {
                Background = Brushes.White,
                Padding = new Thickness(16),
                CornerRadius = new CornerRadius(8),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = stack
            };
        }

        /// <summary>
        /// Alpha 0x80 of 0xFF makes the black about half opaque. Once visible, the filled
        /// background catches clicks everywhere, so nothing under the overlay can be clicked; the
        /// overlay starts collapsed.
        /// </summary>
        private static Grid Overlay(UIElement sheet)
        {
            var overlay = new Grid
            {
                Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)),
                Visibility = Visibility.Collapsed
            };
            overlay.Children.Add(sheet);
            return overlay;
        }
    }
}

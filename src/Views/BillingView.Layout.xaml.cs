/*
 * Builds the billing screen's whole visual tree in code: a five-column root grid holding a
 * category sidebar, a menu panel and a bill panel, with four modal overlays stacked over them.
 * Each Build method creates its controls, stores the ones other code needs in the internal fields,
 * and wires them to handlers declared elsewhere in the partial class. The menu cards and cart
 * lines come from FrameworkElementFactory templates that bind to item properties by name. Small
 * static helpers (Btn, Row, Docked, Cell, AmountRow, Overlay) cover the repeated construction
 * steps. Every field stays null until InitializeComponent has run, so code that touches them must
 * run after it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace evvoVik.Views;

public partial class BillingView : UserControl
{
    /// <summary>
    /// Card name font size that CardTemplate binds to through a FindAncestor lookup; its default is
    /// 14.5.
    /// </summary>
    public static readonly DependencyProperty CardNameFontProperty =
        DependencyProperty.Register(nameof(CardNameFont), typeof(double), typeof(BillingView), new PropertyMetadata(14.5));
    /// <summary>
    /// The default must be a double literal (14d), because registering a double property with an
    /// int default of 14 throws when the metadata is checked.
    /// </summary>
    public static readonly DependencyProperty CardPriceFontProperty =
        DependencyProperty.Register(nameof(CardPriceFont), typeof(double), typeof(BillingView), new PropertyMetadata(14d));

    /// <summary>
    /// Named column definitions: the first five belong to the root grid, and KotCol and KotPrintCol
    /// belong to ActionBar, where they hold ActSave (column 0) and ActKotPrint (column 3).
    /// </summary>
    internal ColumnDefinition CatCol, CatGap, MenuCol, BillGap, BillCol, KotCol, KotPrintCol;
    internal Border CatSidebar, MenuNavHost, MenuPanel, PickupMenuHost, FavDivider, PayThermalFrame, BillPanel, OrderTabs, CartHead;
    internal TextBlock CatNavHead, CatItemsIcon, CatItemsTitle, CatPinIcon, CatItemsCount, CaptainOrderLabel;
    internal TextBlock CustNameHint, CustPhoneHint, CustAddressHint, FootArrow, DiscNameText, DiscAmountText, RoundOffText;
    internal TextBlock SubtotalLabel, SubtotalAmount, OfferDiscLabel, OfferDiscAmount, TotalLabel, TotalAmount;
    internal TextBlock TaxAmountLabel, TaxAmount, CgstLabel, CgstAmount, SgstLabel, SgstAmount, FinalLabel, FinalAmount;
    internal TextBlock VariantItemName, NoteTitle, DiscCouponHint;
    internal ComboBox MenuNavList, PickupMenuList, CatSelect, TaxSelect, DiscScope;
    internal ListBox CatNavList, MenuSuggestList, FavGrid, CatItemsGrid, CartList;
    internal Grid MenuBrowse, AddressToggleRow, TaxPanel, ActionBar, VariantOverlay, NoteOverlay, EditOverlay, DiscOverlay;
    internal TextBox MenuSearchBox, CustNameBox, CustPhoneBox, CustAddressBox, TenderGive, TenderReturn, TenderTotal;
    internal TextBox NoteInput, EditNameBox, EditPriceBox, DiscReason, DiscValue, DiscCoupon;
    internal Popup MenuPopup;
    internal ScrollViewer MenuScroll, PayPreview, CartScroll, FootScroll;
    internal Button CatPinBtn, PayAddItem, FootToggle, DiscOpen, ActSave, ActSecondary, ActPrimary, ActKotPrint, ActHold;
    internal StackPanel CatDotBar, FavSection, PayThermal, CartEmpty, FootAdjust, BillFootBody, RoundOffLine, GstSplit, MorePanel;
    internal Ellipse CatDotRedMark, CatDotGreenMark, CatDotPinkMark;
    internal UniformGrid OrderTabGrid, PaymentPanel;
    internal RadioButton TabDineIn, TabDelivery, TabPickup, PayCash, PayCard, PayUpi, PayDue, DiscTypePct, DiscTypeFixed;
    internal Image CartEmptyPlate;
    internal ToggleButton SplitBtn, MoreOptBtn;
    internal WrapPanel OffersRow, NoteChips;
    internal CheckBox ActPay, CashOnDeliveryBox;
    internal ItemsControl VariantList;

    /// <summary>
    /// Attaches the view-level handlers, then adds the panels to the root grid. The overlays are
    /// added last, so they draw above the panels when made visible.
    /// </summary>
    void InitializeComponent()
    {
        SizeChanged += BillingView_SizeChanged;
        PreviewKeyDown += BillingView_PreviewKeyDown;
        PreviewMouseDown += BillingView_PreviewMouseDown;

        var root = new Grid();
        root.ColumnDefinitions.Add(CatCol = new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(CatGap = new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(MenuCol = new ColumnDefinition());
        root.ColumnDefinitions.Add(BillGap = new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(BillCol = new ColumnDefinition { Width = GridLength.Auto });

        root.Children.Add(BuildCategorySidebar());
        root.Children.Add(BuildMenuPanel());
        root.Children.Add(BuildBillPanel());
        root.Children.Add(BuildVariantOverlay());
        root.Children.Add(BuildNoteOverlay());
        root.Children.Add(BuildEditOverlay());
        root.Children.Add(BuildDiscOverlay());
        Content = root;
    }

    UIElement BuildCategorySidebar()
    {
        // In a DockPanel the last child fills whatever space is left. Here that is CatNavList,
        // which sits below the header and the menu combo.
        var dock = new DockPanel();
        CatNavHead = new TextBlock();
        Docked(dock, CatNavHead, Dock.Top);
        MenuNavList = new ComboBox();
        // MenuNavList is wrapped in a Border so the whole block can be hidden or restyled through
        // MenuNavHost.
        MenuNavHost = new Border { Child = MenuNavList };
        Docked(dock, MenuNavHost, Dock.Top);
        CatNavList = new ListBox();
        CatNavList.SelectionChanged += CatNavList_SelectionChanged;
        CatNavList.PreviewKeyDown += CatNavList_PreviewKeyDown;
        dock.Children.Add(CatNavList);
        CatSidebar = new Border { Child = dock };
        Grid.SetColumn(CatSidebar, 0);
        return CatSidebar;
    }

    UIElement BuildMenuPanel()
    {
        // Row 0 holds the search and filter bar at its natural height, and row 1 gives the
        // scrolling card area the remaining height.
        MenuBrowse = new Grid();
        MenuBrowse.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        MenuBrowse.RowDefinitions.Add(new RowDefinition());

        var bar = new StackPanel { Orientation = Orientation.Horizontal };
        MenuSearchBox = new TextBox { MinWidth = 200 };
        MenuSearchBox.TextChanged += MenuSearchBox_TextChanged;
        MenuSearchBox.PreviewKeyDown += MenuSearchBox_PreviewKeyDown;
        bar.Children.Add(MenuSearchBox);
        MenuSuggestList = new ListBox();
        MenuSuggestList.MouseLeftButtonUp += MenuSuggestList_MouseLeftButtonUp;
        // StaysOpen=false closes the suggestion popup when the mouse is pressed outside it. The
        // popup opens directly below the search box.
        MenuPopup = new Popup { PlacementTarget = MenuSearchBox, Placement = PlacementMode.Bottom, StaysOpen = false, Child = MenuSuggestList };
        bar.Children.Add(MenuPopup);
        PickupMenuList = new ComboBox();
        PickupMenuHost = new Border { Child = PickupMenuList };
        bar.Children.Add(PickupMenuHost);
        CatSelect = new ComboBox();
        CatSelect.SelectionChanged += CatSelect_SelectionChanged;
        bar.Children.Add(CatSelect);
        MenuBrowse.Children.Add(bar);

        var items = new StackPanel();
        var head = new StackPanel { Orientation = Orientation.Horizontal };
        head.Children.Add(CatItemsIcon = new TextBlock());
        head.Children.Add(CatItemsTitle = new TextBlock());
        CatPinIcon = new TextBlock();
        // Btn accepts any content, so the pin glyph TextBlock becomes the button face and stays
        // reachable through CatPinIcon.
        CatPinBtn = Btn(CatPinIcon, CatPin_Click);
        head.Children.Add(CatPinBtn);
        CatDotBar = new StackPanel { Orientation = Orientation.Horizontal };
        CatDotRedMark = new Ellipse { Width = 10, Height = 10, Fill = Brushes.Red };
        // All three dot buttons share CatDot_Click, so the handler receives the clicked Button as
        // sender, and that Button's Content is one of the three ellipses.
        CatDotBar.Children.Add(Btn(CatDotRedMark, CatDot_Click));
        CatDotGreenMark = new Ellipse { Width = 10, Height = 10, Fill = Brushes.Green };
        CatDotBar.Children.Add(Btn(CatDotGreenMark, CatDot_Click));
        CatDotPinkMark = new Ellipse { Width = 10, Height = 10, Fill = Brushes.HotPink };
        CatDotBar.Children.Add(Btn(CatDotPinkMark, CatDot_Click));
        head.Children.Add(CatDotBar);
        head.Children.Add(CatItemsCount = new TextBlock());
        items.Children.Add(head);

        // Favourites and category items use the same card layout and font binding. Each grid has
        // its own mouse and key handlers.
        FavGrid = CardGrid();
        // Preview (tunnelling) events reach the handler before the ListBox and its card buttons
        // process the input.
        FavGrid.PreviewMouseLeftButtonUp += FavGrid_MouseUp;
        FavGrid.PreviewKeyDown += FavGrid_PreviewKeyDown;
        FavDivider = new Border { Height = 1, Background = Brushes.LightGray };
        FavSection = new StackPanel();
        FavSection.Children.Add(FavGrid);
        FavSection.Children.Add(FavDivider);
        items.Children.Add(FavSection);

        CatItemsGrid = CardGrid();
        CatItemsGrid.PreviewMouseLeftButtonUp += CatItemsGrid_MouseUp;
        CatItemsGrid.PreviewKeyDown += CatItemsGrid_PreviewKeyDown;
        items.Children.Add(CatItemsGrid);

        // Both card grids sit in one StackPanel inside this ScrollViewer, so they scroll together
        // as a single page.
        MenuScroll = new ScrollViewer { Content = items, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(MenuScroll, 1);
        MenuBrowse.Children.Add(MenuScroll);

        var preview = new StackPanel();
        PayAddItem = Btn("Add item", PayAddItem_Click);
        preview.Children.Add(PayAddItem);
        PayThermal = new StackPanel();
        PayThermalFrame = new Border { Child = PayThermal };
        preview.Children.Add(PayThermalFrame);
        // PayPreview starts collapsed and shares a grid cell with MenuBrowse. It is added after
        // MenuBrowse, so it draws on top whenever it is made visible.
        PayPreview = new ScrollViewer { Content = preview, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Visibility = Visibility.Collapsed };

        var host = new Grid();
        host.Children.Add(MenuBrowse);
        host.Children.Add(PayPreview);
        MenuPanel = new Border { Child = host };
        Grid.SetColumn(MenuPanel, 2);
        return MenuPanel;
    }

    UIElement BuildBillPanel()
    {
        var dock = new DockPanel();

        // All three order-type tabs raise OrderType_Checked, and that handler tells them apart by
        // sender. They have no GroupName, so they are mutually exclusive only because they share
        // the same parent panel.
        TabDineIn = new RadioButton { Content = "Dine In" };
        TabDineIn.Checked += OrderType_Checked;
        TabDelivery = new RadioButton { Content = "Delivery" };
        TabDelivery.Checked += OrderType_Checked;
        TabPickup = new RadioButton { Content = "Pickup" };
        TabPickup.Checked += OrderType_Checked;
        // Setting Rows=1 lays the three tabs out side by side in equal-width cells.
        OrderTabGrid = new UniformGrid { Rows = 1 };
        OrderTabGrid.Children.Add(TabDineIn);
        OrderTabGrid.Children.Add(TabDelivery);
        OrderTabGrid.Children.Add(TabPickup);
        var tabs = new StackPanel();
        tabs.Children.Add(OrderTabGrid);
        tabs.Children.Add(CaptainOrderLabel = new TextBlock());
        OrderTabs = new Border { Child = tabs };
        // Top-docked children stack in the order they are added: first the tabs, then the customer
        // fields, then CartHead.
        Docked(dock, OrderTabs, Dock.Top);

        var cust = new StackPanel();
        CustNameBox = new TextBox();
        CustNameHint = new TextBlock { Text = "Customer name" };
        CustNameBox.PreviewKeyDown += CustNameBox_PreviewKeyDown;
        cust.Children.Add(HintField(CustNameBox, CustNameHint));
        CustPhoneBox = new TextBox();
        CustPhoneHint = new TextBlock { Text = "Phone" };
        CustPhoneBox.PreviewKeyDown += CustPhoneBox_PreviewKeyDown;
        cust.Children.Add(HintField(CustPhoneBox, CustPhoneHint));
        CustAddressBox = new TextBox { AcceptsReturn = true };
        CustAddressHint = new TextBlock { Text = "Address" };
        // The address field is kept as AddressToggleRow so the whole row, box and hint together,
        // can be shown or hidden as one unit.
        AddressToggleRow = HintField(CustAddressBox, CustAddressHint);
        cust.Children.Add(AddressToggleRow);
        Docked(dock, cust, Dock.Top);

        CartHead = new Border();
        Docked(dock, CartHead, Dock.Top);

        // Five equal star columns, one for each action button, placed by index through Cell.
        ActionBar = new Grid();
        ActionBar.ColumnDefinitions.Add(KotCol = new ColumnDefinition());
        ActionBar.ColumnDefinitions.Add(new ColumnDefinition());
        ActionBar.ColumnDefinitions.Add(new ColumnDefinition());
        ActionBar.ColumnDefinitions.Add(KotPrintCol = new ColumnDefinition());
        ActionBar.ColumnDefinitions.Add(new ColumnDefinition());
        ActSave = Btn("Save", ActSave_Click);
        Cell(ActionBar, ActSave, 0);
        ActSecondary = Btn("", ActSecondary_Click);
        Cell(ActionBar, ActSecondary, 1);
        ActPrimary = Btn("", ActPrimary_Click);
        Cell(ActionBar, ActPrimary, 2);
        ActKotPrint = Btn("KOT & Print", ActKotPrint_Click);
        Cell(ActionBar, ActKotPrint, 3);
        // The Hold button and the Cancel button in MorePanel are both wired to ActCancel_Click.
        ActHold = Btn("Hold", ActCancel_Click);
        Cell(ActionBar, ActHold, 4);
        // ActionBar is docked to the bottom before FootScroll, so it sits at the very bottom edge
        // and FootScroll stacks directly above it.
        Docked(dock, ActionBar, Dock.Bottom);

        var foot = new StackPanel();
        FootArrow = new TextBlock { Text = "▲" };
        FootToggle = Btn(FootArrow, FootToggle_Click);
        foot.Children.Add(FootToggle);

        FootAdjust = new StackPanel();
        var discRow = new StackPanel { Orientation = Orientation.Horizontal };
        discRow.Children.Add(DiscNameText = new TextBlock());
        discRow.Children.Add(DiscAmountText = new TextBlock());
        // The discount name and amount form the face of the DiscOpen button, so clicking anywhere
        // on that row raises DiscOpen_Click.
        DiscOpen = Btn(discRow, DiscOpen_Click);
        FootAdjust.Children.Add(DiscOpen);
        TaxSelect = new ComboBox();
        TaxSelect.SelectionChanged += TaxSelect_SelectionChanged;
        TaxPanel = new Grid();
        TaxPanel.Children.Add(TaxSelect);
        FootAdjust.Children.Add(TaxPanel);
        var tender = new UniformGrid { Rows = 1 };
        TenderGive = new TextBox();
        TenderGive.TextChanged += TenderGive_TextChanged;
        tender.Children.Add(TenderGive);
        // The change and total boxes are read-only. Only TenderGive accepts typing, and its
        // TextChanged handler fires on every keystroke.
        tender.Children.Add(TenderReturn = new TextBox { IsReadOnly = true });
        tender.Children.Add(TenderTotal = new TextBox { IsReadOnly = true });
        FootAdjust.Children.Add(tender);
        foot.Children.Add(FootAdjust);

        BillFootBody = new StackPanel();
        SplitBtn = new ToggleButton { Content = "Split" };
        // Click is used here rather than Checked or Unchecked, so the handler runs on every press
        // and must read IsChecked itself.
        SplitBtn.Click += Split_Click;
        BillFootBody.Children.Add(SplitBtn);
        RoundOffLine = new StackPanel { Orientation = Orientation.Horizontal };
        RoundOffLine.Children.Add(RoundOffText = new TextBlock());
        BillFootBody.Children.Add(RoundOffLine);
        // Each amount row is a label and value pair. The property initialisers assign both
        // TextBlock fields inline as the rows are built.
        BillFootBody.Children.Add(AmountRow(SubtotalLabel = new TextBlock(), SubtotalAmount = new TextBlock()));
        BillFootBody.Children.Add(AmountRow(OfferDiscLabel = new TextBlock(), OfferDiscAmount = new TextBlock()));
        BillFootBody.Children.Add(AmountRow(TotalLabel = new TextBlock(), TotalAmount = new TextBlock()));
        BillFootBody.Children.Add(AmountRow(TaxAmountLabel = new TextBlock(), TaxAmount = new TextBlock()));
        // The CGST and SGST rows are grouped in GstSplit so both can be hidden or shown together.
        GstSplit = new StackPanel();
        GstSplit.Children.Add(AmountRow(CgstLabel = new TextBlock(), CgstAmount = new TextBlock()));
        GstSplit.Children.Add(AmountRow(SgstLabel = new TextBlock(), SgstAmount = new TextBlock()));
        BillFootBody.Children.Add(GstSplit);
        BillFootBody.Children.Add(AmountRow(FinalLabel = new TextBlock(), FinalAmount = new TextBlock()));

        PaymentPanel = new UniformGrid { Rows = 1 };
        PaymentPanel.Children.Add(PayCash = new RadioButton { Content = "Cash" });
        PaymentPanel.Children.Add(PayCard = new RadioButton { Content = "Card" });
        PaymentPanel.Children.Add(PayUpi = new RadioButton { Content = "UPI" });
        PaymentPanel.Children.Add(PayDue = new RadioButton { Content = "Due" });
        BillFootBody.Children.Add(PaymentPanel);

        MoreOptBtn = new ToggleButton { Content = "More" };
        // Checked and Unchecked both go to MoreOpt_Changed, so that handler runs on every toggle
        // and must read IsChecked itself.
        MoreOptBtn.Checked += MoreOpt_Changed;
        MoreOptBtn.Unchecked += MoreOpt_Changed;
        BillFootBody.Children.Add(MoreOptBtn);
        MorePanel = new StackPanel();
        MorePanel.Children.Add(OffersRow = new WrapPanel());
        MorePanel.Children.Add(Btn("Cancel", ActCancel_Click));
        ActPay = new CheckBox { Content = "Paid" };
        ActPay.Checked += ActPay_Checked;
        MorePanel.Children.Add(ActPay);
        CashOnDeliveryBox = new CheckBox { Content = "Cash on delivery" };
        CashOnDeliveryBox.Checked += CashOnDelivery_Checked;
        MorePanel.Children.Add(CashOnDeliveryBox);
        BillFootBody.Children.Add(MorePanel);
        foot.Children.Add(BillFootBody);

        FootScroll = new ScrollViewer { Content = foot, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Docked(dock, FootScroll, Dock.Bottom);

        // CartList is the last child of the DockPanel, through CartScroll, so the cart takes all
        // the height left between CartHead and FootScroll.
        CartList = new ListBox { ItemTemplate = CartLineTemplate() };
        CartList.PreviewKeyDown += CartList_PreviewKeyDown;
        CartEmptyPlate = new Image { Width = 96, Height = 96 };
        CartEmpty = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        CartEmpty.Children.Add(CartEmptyPlate);
        var cartHost = new Grid();
        cartHost.Children.Add(CartList);
        // CartEmpty is added after CartList in the same cell and centred, so it draws over the
        // list area whenever it is visible.
        cartHost.Children.Add(CartEmpty);
        CartScroll = new ScrollViewer { Content = cartHost, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        CartScroll.ScrollChanged += CartScroll_ScrollChanged;
        dock.Children.Add(CartScroll);

        BillPanel = new Border { Child = dock };
        Grid.SetColumn(BillPanel, 4);
        return BillPanel;
    }

    UIElement BuildVariantOverlay()
    {
        var sheet = new StackPanel();
        sheet.Children.Add(VariantItemName = new TextBlock());
        sheet.Children.Add(VariantList = new ItemsControl());
        // Built like every overlay: a white sheet centred on a collapsed, dimmed full-width grid.
        // It stays hidden until its Visibility is changed.
        sheet.Children.Add(Row(Btn("Cancel", VariantCancel_Click), Btn("Add", VariantConfirm_Click)));
        VariantOverlay = Overlay(new Border { Child = sheet });
        return VariantOverlay;
    }

    UIElement BuildNoteOverlay()
    {
        var sheet = new StackPanel();
        sheet.Children.Add(NoteTitle = new TextBlock());
        NoteInput = new TextBox();
        NoteInput.PreviewKeyDown += NoteInput_PreviewKeyDown;
        sheet.Children.Add(NoteInput);
        sheet.Children.Add(NoteChips = new WrapPanel());
        sheet.Children.Add(Row(Btn("Cancel", NoteCancel_Click), Btn("Save", NoteSave_Click)));
        NoteOverlay = Overlay(new Border { Child = sheet });
        return NoteOverlay;
    }

    UIElement BuildEditOverlay()
    {
        var sheet = new StackPanel();
        sheet.Children.Add(EditNameBox = new TextBox());
        sheet.Children.Add(EditPriceBox = new TextBox());
        sheet.Children.Add(Row(Btn("Cancel", EditCancel_Click), Btn("Save", EditSave_Click)));
        EditOverlay = Overlay(new Border { Child = sheet });
        return EditOverlay;
    }

    UIElement BuildDiscOverlay()
    {
        var sheet = new StackPanel();
        DiscScope = new ComboBox();
        DiscScope.SelectionChanged += DiscScope_SelectionChanged;
        sheet.Children.Add(DiscScope);
        sheet.Children.Add(DiscReason = new TextBox());
        sheet.Children.Add(Row(DiscTypePct = new RadioButton { Content = "%" }, DiscTypeFixed = new RadioButton { Content = "Fixed" }));
        sheet.Children.Add(DiscValue = new TextBox());
        sheet.Children.Add(Row(DiscCoupon = new TextBox { MinWidth = 120 }, Btn("Clear", DiscCouponClear_Click), Btn("Apply", DiscCouponApply_Click)));
        sheet.Children.Add(DiscCouponHint = new TextBlock());
        sheet.Children.Add(Row(Btn("Clear", DiscClear_Click), Btn("Save", DiscSave_Click)));
        var border = new Border { Child = sheet };
        // Mouse presses on the sheet reach DiscSheet_MouseDown first. They then route on to the
        // overlay's handler, which cancels, unless the sheet's handler marks the event handled. A
        // press on the dimmed area outside the sheet goes straight to DiscCancel_Click.
        border.MouseLeftButtonDown += DiscSheet_MouseDown;
        DiscOverlay = Overlay(border);
        DiscOverlay.MouseLeftButtonDown += DiscCancel_Click;
        return DiscOverlay;
    }

    ListBox CardGrid()
    {
        // The WrapPanel lays cards out left to right and wraps them onto new rows.
        var list = new ListBox
        {
            ItemTemplate = CardTemplate(),
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)))
        };
        // With horizontal scrolling disabled, the WrapPanel is measured against the visible width,
        // so it wraps instead of laying every card in one long row.
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        return list;
    }

    DataTemplate CardTemplate()
    {
        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new Binding("Name"));
        // The binding walks up from the card to the nearest enclosing BillingView and reads
        // CardNameFont, so changing that property resizes every card name at once.
        name.SetBinding(TextBlock.FontSizeProperty, new Binding(nameof(CardNameFont))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(BillingView), 1)
        });
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.AppendChild(name);
        // Each generated button inherits its card's item as DataContext, so the shared handlers
        // can find the clicked item from the sender.
        panel.AppendChild(ButtonFactory("Loose", LooseSale_Click));
        panel.AppendChild(ButtonFactory("★", FavToggle_Click));
        return new DataTemplate { VisualTree = panel };
    }

    /// <summary>
    /// Bindings use string paths (Name, Note, Qty, LineTotal). If a property is renamed on the item
    /// type, nothing fails at compile time; the text just comes out blank.
    /// </summary>
    DataTemplate CartLineTemplate()
    {
        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new Binding("Name"));
        // A null content leaves Content unset, so the binding on the next line can supply the note
        // text. The "Note" button and this note button both raise NoteLabel_Click.
        var noteText = ButtonFactory(null, NoteLabel_Click);
        noteText.SetBinding(ContentControl.ContentProperty, new Binding("Note"));
        var qty = new FrameworkElementFactory(typeof(TextBlock));
        qty.SetBinding(TextBlock.TextProperty, new Binding("Qty"));
        var total = new FrameworkElementFactory(typeof(TextBlock));
        total.SetBinding(TextBlock.TextProperty, new Binding("LineTotal"));

        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        panel.AppendChild(name);
        panel.AppendChild(ButtonFactory("Note", NoteLabel_Click));
        panel.AppendChild(noteText);
        panel.AppendChild(ButtonFactory("Loose", CartLoose_Click));
        panel.AppendChild(ButtonFactory("−", QtyDec_Click));
        panel.AppendChild(qty);
        panel.AppendChild(ButtonFactory("+", QtyInc_Click));
        panel.AppendChild(total);
        panel.AppendChild(ButtonFactory("✕", CartRemove_Click));
        return new DataTemplate { VisualTree = panel };
    }

    /// <summary>
    /// The hint is stacked over the text box in one grid cell. It ignores hit testing, so clicks on
    /// the hint still reach the box beneath it.
    /// </summary>
    Grid HintField(TextBox box, TextBlock hint)
    {
        // The hint's visibility is not set here. It depends on Hint_TextChanged and
        // CustField_FocusChanged, which both the TextChanged and the focus events feed.
        box.TextChanged += Hint_TextChanged;
        box.GotFocus += CustField_FocusChanged;
        box.LostFocus += CustField_FocusChanged;
        hint.IsHitTestVisible = false;
        var grid = new Grid();
        grid.Children.Add(box);
        grid.Children.Add(hint);
        return grid;
    }

    /// <summary>
    /// Template counterpart of Btn: it sets Content only when it is not null, and adds the Click
    /// handler to every Button generated from the factory.
    /// </summary>
    static FrameworkElementFactory ButtonFactory(object content, RoutedEventHandler click)
    {
        var button = new FrameworkElementFactory(typeof(Button));
        if (content != null) button.SetValue(ContentControl.ContentProperty, content);
        button.AddHandler(ButtonBase.ClickEvent, click);
        return button;
    }

    static Button Btn(object content, RoutedEventHandler click)
    {
        var button = new Button { Content = content };
        button.Click += click;
        return button;
    }

    static StackPanel Row(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children) row.Children.Add(child);
        return row;
    }

    /// <summary>
    /// The amount is added first and docked right, and the label is added last so it fills the
    /// remaining width. For example, "Subtotal" sits left and its value sits flush right.
    /// </summary>
    static DockPanel AmountRow(TextBlock label, TextBlock amount)
    {
        var row = new DockPanel();
        DockPanel.SetDock(amount, Dock.Right);
        row.Children.Add(amount);
        row.Children.Add(label);
        return row;
    }

    static void Docked(DockPanel panel, UIElement child, Dock side)
    {
        DockPanel.SetDock(child, side);
        panel.Children.Add(child);
    }

    static void Cell(Grid grid, UIElement child, int column)
    {
        Grid.SetColumn(child, column);
        grid.Children.Add(child);
    }

    /// <summary>
    /// The sheet is centred with 16 units of padding. The backing grid has a black fill at alpha
    /// 0x80 (128 of 255, about half opacity), which dims the view and catches clicks outside the
    /// sheet.
    /// </summary>
    static Grid Overlay(Border sheet)
    {
        sheet.Background = Brushes.White;
        sheet.Padding = new Thickness(16);
        sheet.HorizontalAlignment = HorizontalAlignment.Center;
        sheet.VerticalAlignment = VerticalAlignment.Center;
        var grid = new Grid { Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)), Visibility = Visibility.Collapsed };
        grid.Children.Add(sheet);
        // The overlay sets no column, so it starts at column 0 and spans all five root columns to
        // cover the full view.
        Grid.SetColumnSpan(grid, 5);
        return grid;
    }
}

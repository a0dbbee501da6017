/*
 * Runs the stock view's overlay dialogs: stock out, cash payment and receipt, the generic add-row
 * form, and expense entry with optional bought-item lines. Each dialog is a panel shown or hidden
 * through its Visibility. Its open method clears the fields and builds fresh BookLookup pickers.
 * Its save method validates the input, writes through SqliteStore.Current or BookEngine, collapses
 * the panel and calls BindBook to redraw the list. The methods share view state: _section picks
 * the book, _cashEditId and _cashPairId choose between replacing and posting a cash slip,
 * _cashDrawer remembers the drawer, and _expenseEditId with _expenseItems drive the expense save.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using evvoVik.Data;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using UserControl = System.Windows.Controls.UserControl;
using ContextMenuService = System.Windows.Controls.ContextMenuService;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Visibility = System.Windows.Visibility;
using Button = System.Windows.Controls.Button;

namespace evvoVik.Views
{
    public partial class StockView : UserControl
    {
        /// <summary>Stock out, from the topbar: the user picks the item and the quantity that left.</summary>
        private void StockOut_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            StockOutQty.Text = "";
            StockOutWarn.Visibility = Visibility.Collapsed;
            // A new lookup is built on every open, so no earlier pick carries over. LoadChoices is
            // a lambda, so the Stock-in-hand list is queried when the lookup asks for it, not
            // here.
            _outItem = new BookLookup { AcceptNew = false, LoadChoices = () => SqliteStore.Current.ListAccounts("Stock-in-hand") };
            StockOutItemHost.Content = _outItem;
            StockOutDlg.Visibility = Visibility.Visible;
            _outItem.FocusInput();
        }

        private void CloseStockOut(object sender, System.Windows.RoutedEventArgs e) => StockOutDlg.Visibility = Visibility.Collapsed;

        private void SaveStockOut_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The null-conditional covers a save before any stock-out open has created _outItem;
            // the item then counts as empty and the warning shows.
            var item = _outItem?.Text.Trim() ?? "";
            // Rejects an empty item, unparseable quantity text, and a quantity of zero or less.
            // For example, "0" or "abc" both end here and leave the dialog open.
            if (item.Length == 0 || !TryMoney(StockOutQty.Text, out var qty) || qty <= 0)
            {
                StockOutWarn.Text = "Select an item and enter the qty out";
                StockOutWarn.Visibility = Visibility.Visible;
                return;
            }
            // Records the move dated today in yyyy-MM-dd form. The quantity goes in the fourth
            // argument with zero amounts around it, tagged "stock_out", and the unit comes from
            // the store's ItemUnit for that item.
            SqliteStore.Current.AddStockMove(DateTime.Today.ToString("yyyy-MM-dd"), item, 0m, qty, 0m, "",
                "stock_out", SqliteStore.Current.ItemUnit(item), 0);
            StockOutDlg.Visibility = Visibility.Collapsed;
            BindBook();
        }

        private void CashSlip_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Zeroing both edit ids makes SaveCashSlip_Click post a new slip instead of replacing
            // an existing pair.
            _cashEditId = 0;
            _cashPairId = 0;
            // A sender whose Tag is exactly "pay" opens a payment. Any other tag, or a sender that
            // is not a FrameworkElement, opens a receipt.
            OpenCashDialog((sender as System.Windows.FrameworkElement)?.Tag as string == "pay", "", "");
        }

        /// <summary>The drawer a cash read is for: the one picked, else the cash counter — the counter is
        /// always there.</summary>
        private string ChosenDrawer()
        {
            if (!string.IsNullOrWhiteSpace(_cashDrawer)) return _cashDrawer;
            return "Cash counter";
        }

        /// <summary>A picker for which drawer a cash read is for: every Cash-in-hand account, the cash
        /// counter first. The choice is remembered for the session and drives the drawer reading. Returns
        /// the selected drawer.</summary>
        private string FillCashDrawers()
        {
            var drawers = SqliteStore.Current.ListAccounts("Cash-in-hand");
            // Adds the counter only when no name matches it case-insensitively. An existing "cash
            // counter" spelling is kept as stored rather than duplicated.
            if (drawers.All(name => !name.Equals("Cash counter", StringComparison.OrdinalIgnoreCase)))
                drawers.Insert(0, "Cash counter");
            // Counter names sort first, then the rest case-insensitively. For example, ["Till 2",
            // "Cash counter", "back office"] becomes ["Cash counter", "back office", "Till 2"].
            drawers.Sort((a, b) =>
            {
                var ca = a.Equals("Cash counter", StringComparison.OrdinalIgnoreCase);
                var cb = b.Equals("Cash counter", StringComparison.OrdinalIgnoreCase);
                if (ca != cb) return ca ? -1 : 1;
                return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
            });
            // Keeps the remembered drawer when it is still in the list, matched
            // case-insensitively; otherwise it falls back to the counter, and that choice is
            // written back to _cashDrawer.
            var selected = drawers.FirstOrDefault(name => name.Equals(ChosenDrawer(), StringComparison.OrdinalIgnoreCase)) ?? "Cash counter";
            _cashDrawer = selected;
            // Setting ItemsSource and SelectedItem raises SelectionChanged. The flag makes
            // CashAccountPick_Changed ignore those programmatic changes so no extra BindBook runs.
            _cashPickFill = true;
            CashAccountPick.ItemsSource = drawers;
            CashAccountPick.SelectedItem = selected;
            // With only one drawer there is nothing to choose, so the picker is hidden.
            CashAccountPick.Visibility = drawers.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            _cashPickFill = false;
            return selected;
        }

        private void CashAccountPick_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Reacts only to user picks while the cash_manage section is showing.
            if (_cashPickFill || _section != "cash_manage") return;
            // Skips a null or empty selection, and a re-pick of the current drawer, so BindBook
            // runs only when the drawer really changes.
            if (CashAccountPick.SelectedItem is not string drawer || drawer.Length == 0 || drawer == _cashDrawer) return;
            _cashDrawer = drawer;
            BindBook();
        }

        /// <summary>The payment/receipt dialog, one leg of the pair seeded in: the opposite account and the
        /// drawer the money moves through.</summary>
        private void OpenCashDialog(bool payment, string opposite, string drawer)
        {
            _cashPay = payment;
            CashDlgTitle.Text = payment ? "Payment" : "Receive";
            CashPartyLabel.Text = payment ? "Pay to" : "Receive from";
            CashDate.SelectedDate = DateTime.Today;
            CashAmount.Text = "";
            CashNote.Text = "";
            CashWarn.Visibility = Visibility.Collapsed;
            // The opposite account may be any account name, and AcceptNew is on so a new name can
            // be typed.
            _cashAccount = new BookLookup
            {
                AcceptNew = true,
                LoadChoices = () => SqliteStore.Current.ListAccountNames(),
            };
            _cashAccount.SetText(opposite);
            CashAccountHost.Content = _cashAccount;

            // The drawer is any Cash-in-hand account, with plus-a-new-one.
            _cashFrom = CashDrawerLookup();
            // An empty drawer argument, as CashSlip_Click passes, falls back to the session's
            // chosen drawer.
            _cashFrom.SetText(string.IsNullOrWhiteSpace(drawer) ? ChosenDrawer() : drawer);
            CashFromHost.Content = _cashFrom;

            CashDlg.Visibility = Visibility.Visible;
            _cashAccount.FocusInput();
        }

        /// <summary>A drawer picker: the Cash-in-hand accounts, with plus-a-new-one that files the new name
        /// under Cash-in-hand.</summary>
        private BookLookup CashDrawerLookup()
        {
            var picker = new BookLookup
            {
                AcceptNew = true,
                AddLabel = "Add account",
                LoadChoices = () => SqliteStore.Current.ListAccounts("Cash-in-hand"),
            };
            // The handler captures this picker, so the new name is saved under Cash-in-hand and
            // shown in the same picker it was typed into.
            picker.AccountAdded += name =>
            {
                SqliteStore.Current.SaveAccount(name, "Cash-in-hand");
                picker.SetText(name);
            };
            return picker;
        }

        private void CloseCashDlg(object sender, System.Windows.RoutedEventArgs e) => CashDlg.Visibility = Visibility.Collapsed;

        private void SaveCashSlip_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var account = _cashAccount?.Text.Trim() ?? "";
            var drawer = _cashFrom?.Text.Trim() ?? "";
            // A blank drawer is treated as the cash counter rather than rejected, so only the
            // account and amount are required.
            if (drawer.Length == 0) drawer = "Cash counter";
            // The amount must parse and be above zero; the warning text follows the payment or
            // receipt mode.
            if (account.Length == 0 || !TryMoney(CashAmount.Text, out var amount) || amount <= 0)
            {
                CashWarn.Text = _cashPay ? "Enter who to pay and an amount" : "Enter who this is from and an amount";
                CashWarn.Visibility = Visibility.Visible;
                return;
            }
            var date = (CashDate.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd");
            var memo = CashNote.Text.Trim();
            // A positive edit id means an existing slip is open. Both legs, _cashEditId and
            // _cashPairId, are replaced together, with the account's group looked up fresh.
            if (_cashEditId > 0)
            {
                var group = SqliteStore.Current.AccountGroupOf(account);
                SqliteStore.Current.ReplaceCashSlip(_cashEditId, _cashPairId, date, account, group, amount, memo, _cashPay, drawer);
            }
            else
            {
                // New slips go through BookEngine, which receives the drawer so the money moves
                // through it.
                BookEngine.PostCash(date, account, amount, memo, _cashPay, drawer);
            }
            CashDlg.Visibility = Visibility.Collapsed;
            BindBook();
        }

        private void AddBook_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Without a selected section there is no book to add to, so the click does nothing.
            if (_section.Length == 0) return;
            // A fresh voucher every time the list button is clicked; edit and duplicate pass their own rows.
            if (_section is "purchase" or "sales")
            {
                _editIds.Clear();
                OpenVoucher();
                return;
            }
            if (_section == "expense")
            {
                OpenExpenseDlg();
                return;
            }

            AddTitle.Text = _section == "expense" ? "Add expense" : (AddBookBtn.Content as string ?? "Add");
            // Clearing the panel and _boxes, and nulling both pickers, leaves SaveBook_Click
            // reading only the controls of this form. A null _datePick there means today's date.
            AddFields.Children.Clear();
            _boxes.Clear();
            _datePick = null;
            _categoryPick = null;
            foreach (var col in BookColumns.For(_section))
            {
                // Computed columns get no input; SaveBook_Click fills them through
                // BookColumns.FillComputed.
                if (col.Computed) continue;
                AddFields.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = col.Title,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    FontSize = 13,
                    Margin = new System.Windows.Thickness(0, 8, 0, 4),
                });
                if (col.Key == "Date")
                {
                    _datePick = new DatePicker { SelectedDate = DateTime.Today, Height = 36 };
                    AddFields.Children.Add(_datePick);
                }
                else if (col.Key == "Category")
                {
                    _categoryPick = new System.Windows.Controls.ComboBox { Height = 36 };
                    foreach (var c in BookColumns.ExpenseCategories) _categoryPick.Items.Add(c);
                    // Preselects the first entry of _expenseCats, or the first built-in category
                    // when that list is empty.
                    var pick = _expenseCats.FirstOrDefault() ?? BookColumns.ExpenseCategories[0];
                    _categoryPick.SelectedItem = pick;
                    AddFields.Children.Add(_categoryPick);
                }
                else
                {
                    var box = new System.Windows.Controls.TextBox { Height = 36, Padding = new System.Windows.Thickness(8, 4, 8, 4) };
                    // Boxes are keyed by column key, and those keys become the row keys on save.
                    _boxes[col.Key] = box;
                    AddFields.Children.Add(box);
                }
            }
            AddHost.Visibility = Visibility.Visible;
        }

        private void CloseAdd(object sender, System.Windows.RoutedEventArgs e) => AddHost.Visibility = Visibility.Collapsed;

        /// <summary>Expense entry: one details block and a buying section beneath it anyone can ignore; the
        /// items section starts closed, the buying editor opens inside it, and the amount tracks the sum of
        /// those lines.</summary>
        private void OpenExpenseDlg()
        {
            _expenseEditId = 0;
            // Clears the item lines and the grid source so a new expense starts with no bought
            // items.
            _expenseItems.Clear();
            ExpenseItemGrid.ItemsSource = null;
            ExpenseItemEditor.Visibility = Visibility.Collapsed;
            ExpenseItemWarn.Visibility = Visibility.Collapsed;
            ExpenseDlgWarn.Visibility = Visibility.Collapsed;
            ExpenseNote.Text = "";
            ExpenseAmount.Text = "";
            // The amount stays typeable until the first item line is saved, which locks it to the
            // lines' sum.
            ExpenseAmount.IsReadOnly = false;
            ExpenseItemSection.Visibility = Visibility.Collapsed;
            ExpenseItemName.Text = "";
            ExpenseItemQty.Text = "";
            ExpenseItemRate.Text = "";
            // The unit and tax combos keep their items between openings, so they are filled only
            // once. The selection is still reset on every open.
            if (ExpenseItemUnit.Items.Count == 0)
                foreach (var unit in Units) ExpenseItemUnit.Items.Add(unit);
            ExpenseItemUnit.SelectedIndex = -1;
            if (ExpenseItemTax.Items.Count == 0)
                foreach (var rate in new[] { "No tax", "5%", "12%", "18%", "28%" }) ExpenseItemTax.Items.Add(rate);
            ExpenseItemTax.SelectedIndex = 0;
            // The category combo is cleared and refilled on each open, unlike the unit and tax
            // lists.
            ExpenseDlgCategory.Items.Clear();
            foreach (var c in BookColumns.ExpenseCategories) ExpenseDlgCategory.Items.Add(c);
            var pick = _expenseCats.FirstOrDefault() ?? BookColumns.ExpenseCategories[0];
            ExpenseDlgCategory.SelectedItem = pick;
            ExpenseDlgDate.SelectedDate = DateTime.Today;
            // Each new expense starts as paid, so PaintExpensePay below shows the cash account
            // row.
            _expensePaid = true;
            // The cash picker is built once and reused. This keeps one AccountAdded handler rather
            // than adding another on every open.
            if (_expenseCash == null)
            {
                var picker = new BookLookup
                {
                    AcceptNew = true,
                    AddLabel = "Add account",
                    LoadChoices = () => SqliteStore.Current.ListAccounts("Cash-in-hand"),
                };
                picker.AccountAdded += name =>
                {
                    SqliteStore.Current.SaveAccount(name, "Cash-in-hand");
                    picker.SetText(name);
                };
                _expenseCash = picker;
            }
            // The reused picker is reset to the counter so no earlier choice leaks into a new
            // expense.
            _expenseCash.SetText("Cash counter");
            ExpenseCashPick.Content = _expenseCash;
            if (_expenseParty == null)
                _expenseParty = new BookLookup
                {
                    AcceptNew = true,
                    LoadChoices = () => ExpenseParties(),
                };
            _expenseParty.SetText("");
            ExpensePartyHost.Content = _expenseParty;
            PaintExpensePay();
            ExpenseDlg.Visibility = Visibility.Visible;
        }

        /// <summary>Who money went out to: every account card under Sundry Creditors, plus every name the
        /// expense party lookup has carried before — a party named and saved once is there next time.</summary>
        private static List<string> ExpenseParties()
        {
            // The creditor list is the base. Remembered names are added only when no
            // case-insensitive match is present, then everything is sorted case-insensitively.
            var parties = SqliteStore.Current.ListAccounts("Sundry Creditors");
            foreach (var name in SqliteStore.Current.ListBookNames("expense_party"))
                if (!parties.Any(have => have.Equals(name, StringComparison.OrdinalIgnoreCase))) parties.Add(name);
            // For example, creditors ["Vendor B"] with remembered ["vendor b", "Vendor A"] give
            // ["Vendor A", "Vendor B"].
            parties.Sort(StringComparer.OrdinalIgnoreCase);
            return parties;
        }

        private void CloseExpenseDlg(object sender, System.Windows.RoutedEventArgs e) =>
            ExpenseDlg.Visibility = Visibility.Collapsed;

        private void ExpensePay_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Only a Button tagged "unpaid" marks the expense unpaid. Any other tag, or a
            // non-button sender, marks it paid.
            _expensePaid = (sender as Button)?.Tag as string != "unpaid";
            PaintExpensePay();
        }

        private void PaintExpensePay()
        {
            PaintPayChip(ExpensePaidBtn, _expensePaid);
            PaintPayChip(ExpenseUnpaidBtn, !_expensePaid);
            // The cash account is asked for only when money left the drawer.
            ExpenseCashRow.Visibility = _expensePaid ? Visibility.Visible : Visibility.Collapsed;
        }

        private static void PaintPayChip(Button button, bool on)
        {
            // The selected chip uses one brush for its fill and border with white text. The
            // unselected chip has a white fill with separate text and border brushes. New brushes
            // are made on every call.
            button.Background = on ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2F, 0x80, 0xED)) : System.Windows.Media.Brushes.White;
            button.Foreground = on ? System.Windows.Media.Brushes.White : new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x11, 0x18, 0x27));
            button.BorderBrush = on ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2F, 0x80, 0xED)) : new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD1, 0xD5, 0xDB));
            button.BorderThickness = new System.Windows.Thickness(1);
        }

        private void ExpenseAddItem_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ExpenseItemWarn.Visibility = Visibility.Collapsed;
            ExpenseItemSection.Visibility = Visibility.Visible;
            ExpenseItemEditor.Visibility = Visibility.Visible;
            ExpenseItemName.Focus();
        }

        private void ExpenseSaveItem_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var item = ExpenseItemName.Text.Trim();
            // No unit selected, or a non-string item, becomes an empty unit, which fails the check
            // below.
            if (ExpenseItemUnit.SelectedItem is not string unit) unit = "";
            // Quantity must be above zero, but a rate of zero passes, so a zero-cost line can be
            // added.
            if (item.Length == 0 || unit.Length == 0
                || !TryMoney(ExpenseItemQty.Text, out var qty) || qty <= 0
                || !TryMoney(ExpenseItemRate.Text, out var rate) || rate < 0)
            {
                ExpenseItemWarn.Text = "Enter the item, qty, unit, and rate";
                ExpenseItemWarn.Visibility = Visibility.Visible;
                return;
            }
            var tax = ExpenseItemTax.SelectedItem as string ?? "No tax";
            // The line's amount is qty × rate, with tax stored as a label only. For example, qty
            // 2.5 at rate 40 gives Amount Rupee(100).
            _expenseItems.Add(new ExpenseLine
            {
                Item = item,
                Qty = Rupee(qty), Unit = unit,
                Rate = Rupee(rate), Tax = tax, Amount = Rupee(qty * rate),
            });
            // The grid gets a new list copy after a null reset, so it re-reads the lines once the
            // list has grown.
            ExpenseItemGrid.ItemsSource = null;
            ExpenseItemGrid.ItemsSource = _expenseItems.ToList();
            decimal sum = 0;
            // The total is rebuilt from every line's Amount text; a line whose text fails TryMoney
            // adds nothing.
            foreach (var line in _expenseItems) if (TryMoney(line.Amount, out var a)) sum += a;
            ExpenseAmount.Text = Rupee(sum);
            // From here on the amount follows the lines, so typing into it is blocked.
            ExpenseAmount.IsReadOnly = true;
            ExpenseItemName.Text = "";
            ExpenseItemQty.Text = "";
            ExpenseItemRate.Text = "";
            ExpenseItemUnit.SelectedIndex = -1;
            ExpenseItemTax.SelectedIndex = 0;
            ExpenseItemWarn.Visibility = Visibility.Collapsed;
            ExpenseItemName.Focus();
        }

        private void SaveExpenseDlg_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var category = ExpenseDlgCategory.SelectedItem as string ?? "";
            decimal amount = 0;
            // Items, when any were added, total the amount — typed once, never kept twice.
            if (_expenseItems.Count > 0)
            {
                // When lines exist, the typed amount is ignored and the total is taken from them
                // again.
                foreach (var line in _expenseItems) if (TryMoney(line.Amount, out var a)) amount += a;
            }
            else if (!TryMoney(ExpenseAmount.Text, out amount) || amount <= 0)
            {
                ExpenseDlgWarn.Text = "Enter the amount";
                ExpenseDlgWarn.Visibility = Visibility.Visible;
                return;
            }
            // Also catches lines that sum to zero, for example every rate being 0, and a missing
            // category.
            if (category.Length == 0 || amount <= 0)
            {
                ExpenseDlgWarn.Text = "Choose a category and enter the amount";
                ExpenseDlgWarn.Visibility = Visibility.Visible;
                return;
            }
            var cash = _expenseCash?.Text.Trim() ?? "";

            // A cash account is required only for a paid expense. An unpaid one skips the check
            // and stores an empty Cash value.
            if (_expensePaid && cash.Length == 0)
            {
                ExpenseDlgWarn.Text = "Select the cash account";
                ExpenseDlgWarn.Visibility = Visibility.Visible;
                return;
            }
            var date = (ExpenseDlgDate.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd");
            var memo = ExpenseNote.Text.Trim();
            var party = _expenseParty?.Text.Trim() ?? "";
            // A named party is remembered for ExpenseParties and, if no Sundry Creditors card
            // matches it case-insensitively, is given a new card. The name then appears in the
            // party lookup next time.
            if (party.Length > 0)
            {
                SqliteStore.Current.RememberBookNames("expense_party", [party]);
                var known = SqliteStore.Current.ListAccounts("Sundry Creditors");
                if (!known.Any(name => name.Equals(party, StringComparison.OrdinalIgnoreCase)))
                    SqliteStore.Current.SaveAccountCard(party, "Sundry Creditors", "Purchase party", "", "");
            }
            // Item holds the line names joined by ", ", and Lines holds the full lines as JSON for
            // the row.
            var row = new Dictionary<string, string>
            {
                ["Date"] = date, ["Category"] = category, ["Note"] = memo,
                ["Party"] = party,
                ["Amount"] = Rupee(amount),
                ["Pay"] = _expensePaid ? "Paid" : "Unpaid",
                ["Cash"] = _expensePaid ? cash : "",
                ["Item"] = string.Join(", ", _expenseItems.Select(line => line.Item)),
                ["Lines"] = System.Text.Json.JsonSerializer.Serialize(_expenseItems),
            };
            // An edit saves over its own row; its earlier postings are lifted first, a paid bill stored
            // without a cash account being lifted from the cash counter.
            if (_expenseEditId > 0 && _expenseById.TryGetValue(_expenseEditId, out var prior))
            {
                // A prior row with no Pay value counts as paid, matching the cash-counter fallback
                // on the next line.
                var wasPaid = !prior.Values.TryGetValue("Pay", out var priorPay) || !priorPay.Equals("Unpaid", StringComparison.OrdinalIgnoreCase);
                var priorCash = prior.Values.TryGetValue("Cash", out var pc) ? pc : "";
                if (wasPaid && priorCash.Length == 0) priorCash = "Cash counter";
                TryMoney(prior.Values.GetValueOrDefault("Amount") ?? "", out var priorAmount);
                // The old postings are removed before the row is updated and reposted, so the edit
                // does not leave the previous amount in the books alongside the new one.
                SqliteStore.Current.DeleteExpensePostings(_expenseEditId, prior.EntryDate, prior.Category,
                    priorCash, priorAmount, prior.Values.GetValueOrDefault("Note") ?? "", wasPaid,
                    prior.Values.GetValueOrDefault("Party") ?? "");
                SqliteStore.Current.UpdateBookEntry(_expenseEditId, date, category, row);
                // Reposting reuses the edit id, which ties the new postings to the same row.
                BookEngine.PostExpenseTo(date, category, cash, amount, memo, _expensePaid, _expenseEditId, party);
            }
            else
            {
                // The new row's id is passed to PostExpenseTo, so its postings are linked to the
                // entry just inserted.
                var id = SqliteStore.Current.InsertBookEntry("expense", date, category, row);
                BookEngine.PostExpenseTo(date, category, cash, amount, memo, _expensePaid, id, party);
            }
            ExpenseDlg.Visibility = Visibility.Collapsed;
            BindBook();
        }

        private void SaveBook_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_section.Length == 0) return;
            // The row holds the trimmed text of every box, keyed by column key. Date and Category
            // are not in _boxes.
            var row = _boxes.ToDictionary(pair => pair.Key, pair => pair.Value.Text.Trim());
            var date = (_datePick?.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd");
            var category = "";
            if (_section == "expense")
            {
                // Takes the picked category, else the first of _expenseCats, else "General".
                category = _categoryPick?.SelectedItem as string ?? _expenseCats.FirstOrDefault() ?? "General";
                row["Category"] = category;
            }
            // Computed columns are filled into the row before it is stored.
            BookColumns.FillComputed(_section, row);
            SqliteStore.Current.InsertBookEntry(_section, date, category, row);
            // Only an expense row with an Amount that parses is posted, through PostExpense with
            // its Note. Other sections are stored without a posting.
            if (_section == "expense" && TryMoney(row.GetValueOrDefault("Amount") ?? "", out var amount))
                BookEngine.PostExpense(date, category, amount, row.GetValueOrDefault("Note") ?? "");
            AddHost.Visibility = Visibility.Collapsed;
            BindBook();
        }
    }
}

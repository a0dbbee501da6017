/*
 * Builds and runs a sales or purchase voucher page, plus a new-account dialog, a ledger header and
 * a dialog that lists a bill's items. OpenVoucher resets shared state such as _lines, _voucherDate
 * and the four lookups. It builds the controls and chains Enter presses so focus moves from pay to
 * party, account, cash, date, bill number and then the first item line. SaveVoucher_Click checks
 * the fields in order, packs the lines into a values dictionary and merges the voucher with any
 * entries that have the same bill number. It writes through SqliteStore.Current and BookEngine,
 * then calls CloseVoucher to return to the book page.
 */
using evvoVik.Data;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace evvoVik.Views;

public partial class StockView : UserControl
{
	private void OpenVoucher()
	{
		// Shut the old voucher's lookup lists and date popup before their containers are cleared
		// and the lookups are replaced below.
		_pay?.CloseList();
		_party?.CloseList();
		_account?.CloseList();
		_cash?.CloseList();
		if (_datePopup is not null) _datePopup.IsOpen = false;
		VoucherWarn.Visibility = Visibility.Collapsed;
		VoucherNote.Text = "";
		_voucherDate = DateTime.Today;

		_lines.Clear();
		VoucherRows.Children.Clear();

		VoucherPay.Children.Clear();
		VoucherLookups.Children.Clear();
		VoucherDateSide.Children.Clear();

		// The list sources are lambdas, so account lists come from the store when a lookup asks
		// for them; sales uses debtors and sales accounts, any other section uses creditors and
		// purchase accounts.
		_pay = MakeLookup(false, () => new[] { "Paid", "Unpaid" });
		_party = MakeLookup(true, () => SqliteStore.Current.ListAccounts(_section == "sales" ? "Sundry Debtors" : "Sundry Creditors"));
		_account = MakeLookup(true, () => SqliteStore.Current.ListAccounts(_section == "sales" ? "Sales Accounts" : "Purchase Accounts"));
		_cash = MakeLookup(true, () => SqliteStore.Current.ListAccounts("Cash-in-hand"));

		// These defaults matter elsewhere: VoucherDirty treats an account of exactly "Purchase" as
		// untouched, and ApplyPaid puts "Cash counter" back when needed.
		_account.SetText(_section == "sales" ? "Sales" : "Purchase");
		_cash.SetText("Cash counter");

		// Enter (or click) picks and hands the cursor onward, like Tally.
		_pay.Accepted += (_, _) => { ApplyPaid(); _party?.FocusInput(); };
		// The cash lookup is skipped when the bill is not Paid, so focus goes straight to the
		// date.
		_party.Accepted += (_, _) => _account?.FocusInput();
		_account.Accepted += (_, _) => { if (IsPaid()) _cash?.FocusInput(); else _dateBox?.Focus(); };
		_cash.Accepted += (_, _) => _dateBox?.Focus();

		AddField(VoucherPay, "Paid or unpaid", _pay, 150);
		AddField(VoucherLookups, "Party", _party, 260);
		AddField(VoucherLookups, _section == "sales" ? "Sales account" : "Purchase account", _account, 260);
		// The cash field sits in its own collapsed host so ApplyPaid can show or hide the whole
		// row.
		_cashHost = new StackPanel { Visibility = Visibility.Collapsed };
		AddField(_cashHost, "Cash drawer", _cash, 260);
		VoucherLookups.Children.Add(_cashHost);

		_dateBox = new TextBox
		{
			Width = 118,
			Height = 32,
			IsReadOnly = true,
			IsReadOnlyCaretVisible = true,
			Padding = new Thickness(8, 4, 8, 4),
			VerticalContentAlignment = VerticalAlignment.Center,
			Background = System.Windows.Media.Brushes.White,
			Text = _voucherDate.ToString("dd MMM yyyy"),
		};
		// The date box is read-only, so the date changes only through the calendar; Enter just
		// moves on to the bill number.
		_dateBox.PreviewKeyDown += (_, e) =>
		{
			if (e.Key != Key.Enter) return;
			e.Handled = true;
			_billBox?.Focus();
		};
		var calendar = new Calendar { SelectedDate = _voucherDate, DisplayDate = _voucherDate };
		calendar.SelectedDatesChanged += (_, _) =>
		{
			// _pickingDate is set while the open button syncs the calendar in code, so that sync
			// is not taken as a user's pick that would close the popup straight away.
			if (_pickingDate || calendar.SelectedDate is not { } chosen) return;
			_voucherDate = chosen;
			if (_dateBox is not null) _dateBox.Text = chosen.ToString("dd MMM yyyy");
			if (_datePopup is not null) _datePopup.IsOpen = false;
			_billBox?.Focus();
		};
		// StaysOpen is false, so a click outside the popup closes it without changing the date.
		_datePopup = new Popup
		{
			Placement = PlacementMode.Bottom,
			PlacementTarget = _dateBox,
			StaysOpen = false,
			Child = new Border
			{
				Background = System.Windows.Media.Brushes.White,
				BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(229, 231, 235)),
				BorderThickness = new Thickness(1),
				Child = calendar,
			},
		};

		// The width of 156 is the 118 box, plus the 6 margin and the 32 button.
		var dateRow = new Grid { Width = 156, Height = 32 };
		dateRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) });
		dateRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		dateRow.Children.Add(_dateBox);
		var openCal = new Button
		{
			Width = 32,
			Height = 32,
			Margin = new Thickness(6, 0, 0, 0),
			Background = System.Windows.Media.Brushes.White,
			BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(229, 231, 235)),
			Content = new TextBlock { Text = "\uE787", FontFamily = (FontFamily)FindResource("IconFont"), FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
		};
		Grid.SetColumn(openCal, 1);
		openCal.Click += (_, _) =>
		{
			_pickingDate = true;
			calendar.SelectedDate = _voucherDate;
			calendar.DisplayDate = _voucherDate;
			_pickingDate = false;
			if (_datePopup is not null) _datePopup.IsOpen = true;
		};
		dateRow.Children.Add(openCal);
		AddField(VoucherDateSide, "Date", dateRow, 156);

		_billBox = new TextBox
		{
			Height = 32,
			Padding = new Thickness(8, 4, 8, 4),
			VerticalContentAlignment = VerticalAlignment.Center,
			Background = System.Windows.Media.Brushes.White,
		};
		_billBox.PreviewKeyDown += (_, e) =>
		{
			if (e.Key != Key.Enter) return;
			e.Handled = true;
			// Ten lines normally exist already; this covers the case where none do, so _lines[0]
			// is always valid.
			if (_lines.Count == 0) AddVoucherLine();
			_lines[0].Item.FocusInput();
		};
		AddField(VoucherDateSide, "Bill number", _billBox, 150);

		// The voucher opens with ten empty item lines.
		for (var i = 0; i < 10; i++) AddVoucherLine();
		BookPage.Visibility = Visibility.Collapsed;
		VoucherPage.Visibility = Visibility.Visible;
		BookFilters.Visibility = Visibility.Collapsed;
		AddBookBtn.Visibility = Visibility.Collapsed;
		PageTitle.Text = _section == "sales" ? "Add sales" : "Add purchase";
		// This is deferred through the dispatcher so layout has run and ActualHeight and positions
		// are measured before the table is sized and the pay lookup focused.
		Dispatcher.BeginInvoke(() => { FitVoucherTable(); _pay?.FocusInput(); });
	}

	// The voucher fills the whole page, like Tally's, whatever the window size.
	private void FitVoucherTable()
	{
		// The table height is the window height, minus the table's top, the footer and 36; with a
		// window of 800, a top of 120 and a footer of 60, that is 584, and it never goes below
		// 160.
		if (VoucherPage.Visibility != Visibility.Visible) return;
		var window = Window.GetWindow(this);
		if (window is null) return;
		// TransformToAncestor throws when the table is not under the window; any such error is
		// swallowed and the current height is kept.
		try
		{
			var top = VoucherTable.TransformToAncestor(window).Transform(new Point(0, 0));
			var height = window.ActualHeight - top.Y - VoucherFoot.ActualHeight - 36;
			VoucherTable.Height = Math.Max(160, height);
		}
		catch
		{
		}
	}

	private void NewAccount_Click(object sender, RoutedEventArgs e)
	{
		AccountName.Text = "";
		AccountMobile.Text = "";
		AccountAddress.Text = "";
		AccountWarn.Visibility = Visibility.Collapsed;
		// The group list is rebuilt from AccountTags each time, and selecting the first item
		// raises SelectionChanged, which sets the contact row through AccountTag_Changed.
		AccountGroup.Items.Clear();
		foreach (var (label, name) in AccountTags)
			AccountGroup.Items.Add(new ComboBoxItem { Content = label, Tag = name });
		AccountGroup.SelectedIndex = 0;
		AccountDlg.Visibility = Visibility.Visible;
	}

	// Mobile and address are for party-like ledgers only; every
	// other group has no contact details.
	private void AccountTag_Changed(object sender, SelectionChangedEventArgs e)
	{
		// Guards the handler running before AccountContact exists.
		if (AccountContact is null) return;
		var tag = (AccountGroup.SelectedItem as ComboBoxItem)?.Content as string ?? "";
		// The test uses the visible label, not the Tag: any label containing "party" in any case,
		// or exactly "Owner", counts as party-like.
		var partyLike = tag.Contains("party", StringComparison.OrdinalIgnoreCase) || tag.Equals("Owner", StringComparison.OrdinalIgnoreCase);
		AccountContact.Visibility = partyLike ? Visibility.Visible : Visibility.Collapsed;
		// Hidden contact fields are cleared, so switching to a non-party tag drops any mobile or
		// address already typed.
		if (!partyLike)
		{
			AccountMobile.Text = "";
			AccountAddress.Text = "";
		}
	}

	private void PaintLedgerHead()
	{
		var meta = new System.Collections.Generic.List<string>();
		// The header shows only in the ledger section with a ledger chosen, and only the non-empty
		// details are joined; with none it stays collapsed.
		if (_section == "ledger" && _ledgerName.Length > 0)
		{
			if (_ledgerTag.Length > 0) meta.Add(_ledgerTag);
			if (_ledgerMobile.Length > 0) meta.Add("Mobile " + _ledgerMobile);
			if (_ledgerAddress.Length > 0) meta.Add(_ledgerAddress);
		}
		LedgerAccountMeta.Text = string.Join("   ·   ", meta);
		LedgerHead.Visibility = meta.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
	}

	private void CloseAccountDlg(object sender, RoutedEventArgs e) => AccountDlg.Visibility = Visibility.Collapsed;
	private void SaveAccount_Click(object sender, RoutedEventArgs e)
	{
		var name = AccountName.Text.Trim();
		var item = AccountGroup.SelectedItem as ComboBoxItem;
		var label = item?.Content as string ?? "";
		var parent = item?.Tag as string ?? "";
		// A missing name or a selected item without a Tag blocks the save and keeps the dialog
		// open.
		if (name.Length == 0 || parent.Length == 0)
		{
			AccountWarn.Text = "Enter a name and a tag";
			AccountWarn.Visibility = Visibility.Visible;
			return;
		}
		// Contact visibility, set by AccountTag_Changed, decides whether mobile and address are
		// stored or saved as empty.
		var isParty = AccountContact.Visibility == Visibility.Visible;
		SqliteStore.Current.SaveAccountCard(
			name,
			parent,
			label,
			isParty ? AccountMobile.Text.Trim() : "",
			isParty ? AccountAddress.Text.Trim() : "");
		AccountDlg.Visibility = Visibility.Collapsed;
		// The book is rebound so the new account appears.
		BindBook();
	}
	private void CloseVoucher_Click(object sender, RoutedEventArgs e) => AskLeaveVoucher();

	// Purchase has no save button: you leave through this small ask once the
	// bill picked up something. An untouched voucher just leaves.
	private void AskLeaveVoucher()
	{
		// Only purchase asks before leaving; sales, or a purchase voucher with nothing entered,
		// closes at once.
		if (_section == "purchase" && VoucherDirty())
		{
			LeaveDlg.Visibility = Visibility.Visible;
			return;
		}

		CloseVoucher();
	}

	private bool VoucherDirty()
	{
		if (!string.IsNullOrWhiteSpace(_party?.Text)) return true;
		if (!string.IsNullOrWhiteSpace(_billBox?.Text)) return true;
		if (!string.IsNullOrWhiteSpace(VoucherNote.Text)) return true;
		// The pay lookup starts empty, so any text there counts as a change.
		if (!string.IsNullOrWhiteSpace(_pay?.Text)) return true;
		// The account starts as "Purchase" (case-insensitive), so only a different value marks the
		// voucher dirty.
		var secondAccount = "Purchase";
		if (!string.IsNullOrWhiteSpace(_account?.Text)
			&& !_account.Text.Trim().Equals(secondAccount, StringComparison.OrdinalIgnoreCase))
			return true;
		// Any text in the item, qty, rate or unit of any line counts as a change.
		foreach (var line in _lines)
		{
			if (!string.IsNullOrWhiteSpace(line.Item.Text)) return true;
			if (!string.IsNullOrWhiteSpace(line.Qty.Text)) return true;
			if (!string.IsNullOrWhiteSpace(line.Rate.Text)) return true;
			if (!string.IsNullOrWhiteSpace(line.Unit.Text)) return true;
		}
		return false;
	}
	private void StayVoucher_Click(object sender, RoutedEventArgs e) => LeaveDlg.Visibility = Visibility.Collapsed;
	private void LeaveVoucher_Click(object sender, RoutedEventArgs e)
	{
		LeaveDlg.Visibility = Visibility.Collapsed;
		CloseVoucher();
	}

	private void ViewItems_Click(object sender, RoutedEventArgs e)
	{
		// Only clicks from an element whose DataContext is a BookLine open the dialog.
		if (sender is not FrameworkElement { DataContext: BookLine row }) return;
		var items = new List<ItemView>();
		var ids = new List<int>();
		// Ids that fail to parse or are not positive are dropped: "12,abc,0,15" gives [12, 15],
		// and only 12 is then looked up in the cache.
		foreach (var part in row.EntryIds.Split(',', StringSplitOptions.RemoveEmptyEntries))
			if (int.TryParse(part, out var id) && id > 0) ids.Add(id);

		// A bill keeps all of its lines behind one entry; the description
		// only carries the item names, so pull the cached lines for those.
		if (ids.Count > 0 && _billCache.TryGetValue(ids[0], out var bill))
		{
			var n = 1;
			foreach (var line in bill.Lines)
			{
				items.Add(new ItemView
				{
					Sr = n.ToString(),
					Item = line.Item,
					Qty = line.Qty,
					Unit = line.Unit,
					Rate = line.Rate,
					Amount = line.Amount,
					Tax = line.Tax,
				});
				n++;
			}
		}
		else
		{
			var n = 1;
			// Without a cached bill, rows are built from the comma-separated item names alone:
			// "Rice, Sugar" gives two rows with only Sr and Item filled.
			foreach (var part in row.Item.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
			{
				items.Add(new ItemView { Sr = n.ToString(), Item = part });
				n++;
			}
		}

		// When there is nothing to show, the dialog stays closed.
		if (items.Count == 0) return;
		ItemsGrid.ItemsSource = items;
		ItemsDlg.Visibility = Visibility.Visible;
	}

	private void CloseItemsDlg(object sender, RoutedEventArgs e) =>
		ItemsDlg.Visibility = Visibility.Collapsed;

	private void CloseVoucher()
	{
		_pay?.CloseList();
		_party?.CloseList();
		_account?.CloseList();
		_cash?.CloseList();
		if (_datePopup is not null) _datePopup.IsOpen = false;
		VoucherPage.Visibility = Visibility.Collapsed;
		// Other sections only hide the voucher page, with no book page or repaint.
		if (_section is not ("purchase" or "sales")) return;

		BookPage.Visibility = Visibility.Visible;
		PageTitle.Text = _section == "sales" ? "Sales" : "Purchase";
		Paint();
	}

	private void SaveVoucher_Click(object sender, RoutedEventArgs e)
	{
		// _saving blocks a second save while one is running; the finally block clears it on every
		// return and on an exception.
		if (_section is not ("purchase" or "sales") || _saving) return;
		_saving = true;
		try
		{
			VoucherWarn.Visibility = Visibility.Collapsed;

			var payText = _pay?.Text ?? "";
			// Pay must read Paid or Unpaid in any case; any other text stops the save.
			var paid = payText.Equals("Paid", StringComparison.OrdinalIgnoreCase);
			if (!paid && !payText.Equals("Unpaid", StringComparison.OrdinalIgnoreCase))
			{
				WarnVoucher("Choose Paid or Unpaid", _pay);
				return;
			}

			var party = _party?.Text ?? "";
			if (party.Length == 0)
			{
				WarnVoucher("Select a party", _party);
				return;
			}

			var account = _account?.Text ?? "";
			if (account.Length == 0)
			{
				WarnVoucher("Select an account", _account);
				return;
			}

			// An unpaid bill always saves an empty cash drawer, whatever the hidden lookup holds.
			var cash = paid ? (_cash?.Text ?? "") : "";
			if (paid && cash.Length == 0)
			{
				WarnVoucher("Select a cash drawer", _cash);
				return;
			}

			// Lines with a blank item are ignored entirely, even if they have a qty or rate.
			var lines = _lines.Where(line => !string.IsNullOrWhiteSpace(line.Item.Text)).ToList();
			if (lines.Count == 0)
			{
				WarnVoucher("Add an item", _lines.FirstOrDefault()?.Item);
				return;
			}

			foreach (var line in lines)
			{
				if (!TryMoney(line.Qty.Text, out _) || !TryMoney(line.Rate.Text, out _))
				{
					// Focus goes to qty when it is empty, otherwise to rate; for example, a filled
					// qty with a rate that does not parse focuses rate.
					WarnVoucher("Enter qty and rate", string.IsNullOrWhiteSpace(line.Qty.Text) ? line.Qty : line.Rate);
					return;
				}
				if (NormUnit(line.Unit.Text).Length == 0)
				{
					WarnVoucher("Select a unit", line.Unit);
					return;
				}
			}

			var date = _voucherDate.ToString("yyyy-MM-dd");
			var bill = _billBox?.Text.Trim() ?? "";
			var note = VoucherNote.Text.Trim();
			var items = lines.Select(line =>
			{
				TryMoney(line.Qty.Text, out var qty);
				TryMoney(line.Rate.Text, out var rate);
				// Whole amounts drop the decimals and others keep up to two: 2.5 × 4 gives "10",
				// and 3 × 1.25 gives "3.75".
				var amount = qty * rate;
				return new BillItem
				{
					Item = line.Item.Text.Trim(),
					Qty = line.Qty.Text.Trim(),
					Unit = NormUnit(line.Unit.Text),
					Rate = line.Rate.Text.Trim(),
					Amount = amount == decimal.Truncate(amount) ? amount.ToString("0", System.Globalization.CultureInfo.InvariantCulture) : amount.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
					Tax = string.IsNullOrWhiteSpace(line.Tax.Text) ? "No tax" : line.Tax.Text.Trim(),
					TaxKind = line.Tax.TaxKind,
				};
			}).ToList();

			// Lines carries every line as JSON, while Item joins the names and Amount sums the
			// per-line amounts through SumText.
			var values = new Dictionary<string, string>
			{
				["Party"] = party,
				["Supplier"] = party, // keep the old column fed for any older tooling
				["Account"] = account,
				["Cash"] = cash,
				["Bill"] = bill,
				["Pay"] = paid ? "Paid" : "Unpaid",
				["Note"] = note,
				["Lines"] = System.Text.Json.JsonSerializer.Serialize(items),
				["Item"] = string.Join(", ", items.Select(line => line.Item)),
				["Amount"] = SumText(items.Select(line => line.Amount)),
			};
			// A single-line bill also stores its qty, unit, rate and tax as flat values.
			if (items.Count == 1)
			{
				values["Qty"] = items[0].Qty;
				values["Unit"] = items[0].Unit;
				values["Rate"] = items[0].Rate;
				values["Tax"] = items[0].Tax;
			}

			// A voucher is one transaction, and its bill number identifies it.
			// Editing replaces the entries being edited plus any older
			// transaction with this bill number, all by one single voucher.
			var targets = _editIds.Where(id => id > 0).Distinct().ToList();

			if (bill.Length > 0)
			{
				foreach (var id in SqliteStore.Current.FindBillIds(_section, bill))
				{
					if (!targets.Contains(id)) targets.Add(id);
				}
			}

			// Effects of every target are cleared before the save, and PostBill then posts them
			// again for the one saved entry.
			SqliteStore.Current.DeleteEntryEffects(targets);
			int saved;
			// With no targets, a new entry is inserted and its returned id becomes saved.
			if (targets.Count == 0)
			{
				saved = SqliteStore.Current.InsertBookEntry(_section, date, "", values);
			}
			else
			{
				saved = targets[0];
				SqliteStore.Current.UpdateBookEntry(saved, date, "", values);
				SqliteStore.Current.DeleteBookEntries(targets.Skip(1));
			}

			// Names are recorded by kind, and cash only when the bill is paid.
			SqliteStore.Current.RememberBookNames("party", new[] { party });
			SqliteStore.Current.RememberBookNames(_section == "sales" ? "sales_account" : "purchase_account", new[] { account });
			if (paid) SqliteStore.Current.RememberBookNames("cash", new[] { cash });
			SqliteStore.Current.RememberBookNames("item", items.Select(line => line.Item));

			BookEngine.PostBill(_section, date, party, account, cash, paid, bill, saved,
				items.Select(line =>
				{
					// PostBill gets qty and amount parsed back from the strings stored on each
					// BillItem.
					TryMoney(line.Qty, out var qty);
					TryMoney(line.Amount, out var amount);
					return (line.Item, qty, amount, line.Unit);
				}));

			// The voucher closes only after a full save; each warning above returns and leaves it
			// open.
			CloseVoucher();
		}
		finally
		{
			_saving = false;
		}
	}

	private void WarnVoucher(string message, UIElement? focus)
	{
		VoucherWarn.Text = message;
		VoucherWarn.Visibility = Visibility.Visible;
		// A BookLookup is focused through FocusInput; any other element takes focus directly.
		if (focus is BookLookup lookup) lookup.FocusInput();
		else focus?.Focus();
	}

	private bool IsPaid() => string.Equals(_pay?.Text, "Paid", StringComparison.OrdinalIgnoreCase);

	// The cash drawer earns its row only when the bill was paid.
	private void ApplyPaid()
	{
		// Unpaid hides and clears the cash drawer; Paid shows it and restores "Cash counter" when
		// it is blank.
		if (_cashHost is null) return;
		var paid = IsPaid();
		_cashHost.Visibility = paid ? Visibility.Visible : Visibility.Collapsed;
		if (!paid) _cash?.SetText("");
		else if (string.IsNullOrWhiteSpace(_cash?.Text)) _cash?.SetText("Cash counter");
	}
}

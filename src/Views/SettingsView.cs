/*
 * Runs the settings screen: a left column of nav buttons switches which panel is visible, and
 * several panels load their content when shown. The constructor wires the private-mode box and
 * opens the Account section. On Loaded it awaits a settings pull from PosStore, binds the
 * controls, subscribes to presence changes and starts a two-second refresh timer; Unloaded undoes
 * all three. ShowSection is the hub: it sets panel visibility and tags and starts each section's
 * loading. Other actions move or import the data, download the phone apps and export QR order
 * sheets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using evvoVik.Bridge;
using evvoVik.Data;
using evvoVik.Models;

namespace evvoVik.Views;

public partial class SettingsView
{
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so PresenceTick can touch controls directly; it
    /// runs only between Loaded and Unloaded.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _presenceTimer = new()
    {
        Interval = TimeSpan.FromSeconds(2)
    };

    private readonly List<InvoiceProfile> _invoiceDrafts = new();

    public SettingsView()
    {
        InitializeComponent();
        // Preview events run before the checkbox handles the input itself, so ArmPrivateToggle
        // runs before the checked state flips.
        PrivateModeBox.PreviewMouseLeftButtonDown += (_, _) => ArmPrivateToggle();
        // The keyboard path is covered too, but only for Enter and Space.
        PrivateModeBox.PreviewKeyDown += (_, e) =>
        {
            if (e.Key is Key.Enter or Key.Space)
                ArmPrivateToggle();
        };
        ApplyRightMenu();
        ShowSection(NavAccount);
        // Settings are pulled before Bind so the controls show the pulled values. Handlers are
        // removed before being added because Loaded can fire again when the view is re-shown, and
        // this keeps a single subscription each time.
        Loaded += async (_, _) =>
        {
            await evvoVik.Data.PosStore.Current.PullSettingsAsync();
            Bind();
            evvoVik.Data.PosStore.Current.PresenceChanged -= OnPresenceChanged;
            evvoVik.Data.PosStore.Current.PresenceChanged += OnPresenceChanged;
            _presenceTimer.Tick -= PresenceTick;
            _presenceTimer.Tick += PresenceTick;
            _presenceTimer.Start();
        };
        Unloaded += (_, _) =>
        {
            evvoVik.Data.PosStore.Current.PresenceChanged -= OnPresenceChanged;
            _presenceTimer.Stop();
            _presenceTimer.Tick -= PresenceTick;
        };
    }

    /// <summary>
    /// PresenceChanged may be raised off the UI thread; in that case the call re-posts itself to
    /// the dispatcher without waiting and returns.
    /// </summary>
    private void OnPresenceChanged()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(OnPresenceChanged));
            return;
        }

        BindCaptains();
    }

    public void ReloadFromStore()
    {
        // Before the first load there is nothing to refresh, and the Loaded handler binds anyway.
        if (!IsLoaded) return;
        Bind();
    }


    private void BindAccount()
    {
        var restaurant = AppSettings.OutletName?.Trim() ?? "";
        // A missing or blank outlet name shows a localized fallback instead of an empty box.
        AccountNameBox.Text = string.IsNullOrWhiteSpace(restaurant) ? Loc.T("signed_in_restaurant") : restaurant;
        var code = PosStore.Current.ResolvedOutletCode();
        AccountCodeBox.Text = string.IsNullOrWhiteSpace(code) ? "—" : code;
        BindDataFile();
    }

    private void BindDataFile()
    {
        // The flag blocks re-entry: if reloading the open section leads back into BindDataFile,
        // recovery is not attempted again inside that call. The finally resets the flag even on
        // the early return.
        if (!_recoveringFile && PosStore.Current.RecoverMissingDataFile())
        {
            _recoveringFile = true;
            try
            {
                // After a recovered data file, the whole open section is reloaded and the path is
                // not painted here; outside a MainWindow it falls through and paints the path.
                if (Window.GetWindow(this) is MainWindow main)
                {
                    main.ReloadOpenSection();
                    return;
                }
            }
            finally { _recoveringFile = false; }
        }
        var path = SqliteStore.Current.DataDirectory ?? "";
        if (DataPlacePath != null) DataPlacePath.Text = string.IsNullOrWhiteSpace(path) ? "—" : path;
    }

    private void ChangeDataPlace_Click(object sender, RoutedEventArgs e)
    {
        var current = SqliteStore.Current.DataDirectory ?? "";
        // A missing current folder leaves the dialog's start folder unset rather than pointing at
        // a path that no longer exists.
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = Loc.T("data_place_change"),
            InitialDirectory = Directory.Exists(current) ? current : ""
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true || string.IsNullOrWhiteSpace(dlg.FolderName)) return;
        try
        {
            // After a successful move the app starts a new copy of its own executable and shuts
            // this one down, so the new location is opened fresh. If MoveTo throws, the warning is
            // shown and the app keeps running where it was.
            AppDataPlace.MoveTo(dlg.FolderName);
            AppAlert.Show(Loc.T("data_place_moved"), Loc.T("data_place_title"), MessageBoxButton.OK, MessageBoxImage.Information);
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(exe))
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // An exception with an empty message falls back to the localized failure text.
            AppAlert.Show(string.IsNullOrWhiteSpace(ex.Message) ? Loc.T("data_place_failed") : ex.Message,
                Loc.T("data_place_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ImportRestaurant_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = Loc.T("data_import_title"),
            Filter = "SQLite (*.db)|*.db",
            CheckFileExists = true
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true || string.IsNullOrWhiteSpace(dlg.FileName)) return;
        try
        {
            // The import and the store's refresh share one try, so a failure in either shows the
            // warning and skips the success alert.
            SqliteStore.Current.ImportRestaurantRecords(dlg.FileName);
            PosStore.Current.ShowImportedRestaurant();
            AppAlert.Show(Loc.T("data_import_done"), Loc.T("data_import_title"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AppAlert.Show(string.IsNullOrWhiteSpace(ex.Message) ? Loc.T("data_import_failed") : ex.Message,
                Loc.T("data_import_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenRestaurantFolder_Click(object sender, RoutedEventArgs e)
    {
        // Creating the folder is best effort; a failure is ignored and the later checks pick
        // another target.
        var folder = Path.Combine(SqliteStore.Current.DataDirectory, "restaurants");
        try { Directory.CreateDirectory(folder); } catch { }
        var db = SqliteStore.Current.DatabasePath;
        try
        {
            // Tries three targets in order. Explorer selects the database file if it sits directly
            // in the restaurants folder (case-insensitive path compare). Otherwise it opens that
            // folder, and failing that the data directory. Launch errors are swallowed.
            if (File.Exists(db) && string.Equals(Path.GetDirectoryName(db), folder, StringComparison.OrdinalIgnoreCase))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{db}\"") { UseShellExecute = true });
                return;
            }
            if (Directory.Exists(folder))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", folder) { UseShellExecute = true });
                return;
            }
            Process.Start(new ProcessStartInfo("explorer.exe", SqliteStore.Current.DataDirectory) { UseShellExecute = true });
        }
        catch { }
    }

    private void Category_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons carry a section; any other sender is ignored.
        if (sender is not Button b) return;
        ShowSection(b);
    }

    private void ShowSection(Button selected)
    {
        // In local-only mode the Connection section can't be shown, and a request for it lands on
        // Account.
        if (PosStore.Current.LocalOnly && selected == NavConnection)
            selected = NavAccount;

        AccountPanel.Visibility = selected == NavAccount ? Visibility.Visible : Visibility.Collapsed;
        UsersPanel.Visibility   = selected == NavUsers   ? Visibility.Visible : Visibility.Collapsed;
        ConnectionPanel.Visibility = selected == NavConnection ? Visibility.Visible : Visibility.Collapsed;
        CaptainsPanel.Visibility   = selected == NavCaptains   ? Visibility.Visible : Visibility.Collapsed;
        GeneralPanel.Visibility    = selected == NavGeneral    ? Visibility.Visible : Visibility.Collapsed;
        ServicePanel.Visibility    = selected == NavService    ? Visibility.Visible : Visibility.Collapsed;
        ViewPanel.Visibility       = selected == NavView    ? Visibility.Visible : Visibility.Collapsed;
        InvoicePanel.Visibility    = selected == NavInvoice ? Visibility.Visible : Visibility.Collapsed;
        KotPanel.Visibility        = selected == NavKot     ? Visibility.Visible : Visibility.Collapsed;
        PrintPanel.Visibility      = selected == NavPrint      ? Visibility.Visible : Visibility.Collapsed;
        HelpPanel.Visibility       = selected == NavHelp       ? Visibility.Visible : Visibility.Collapsed;
        AppsPanel.Visibility       = selected == NavApps       ? Visibility.Visible : Visibility.Collapsed;
        QrOrderPanel.Visibility    = selected == NavQrOrder    ? Visibility.Visible : Visibility.Collapsed;
        // Online has no panel inside SettingsBody: the body is collapsed and a new
        // OnlineOrdersView is hosted every time Online is chosen.
        var online = selected == NavOnline;
        var users = selected == NavUsers;
        SettingsBody.Visibility = online ? Visibility.Collapsed : Visibility.Visible;
        // Users and QR order get full width and stretch, and Users also loses its padding. For
        // example, Account gets MaxWidth 1160, left alignment and padding 28,18,16,28.
        var wide = users || selected == NavQrOrder;
        SettingsBody.Padding = users ? new Thickness(0) : new Thickness(28, 18, 16, 28);
        SettingsStack.MaxWidth = wide ? double.PositiveInfinity : 1160;
        SettingsStack.HorizontalAlignment = wide ? System.Windows.HorizontalAlignment.Stretch : System.Windows.HorizontalAlignment.Left;
        OnlineHost.Visibility   = online ? Visibility.Visible : Visibility.Collapsed;
        if (online) OnlineHost.Content = new OnlineOrdersView();

        // Exactly one nav button is tagged "active", the one shown; every other tag is cleared to
        // null.
        NavAccount.Tag = selected == NavAccount ? "active" : null;
        NavUsers.Tag   = selected == NavUsers   ? "active" : null;
        NavConnection.Tag = selected == NavConnection ? "active" : null;
        NavCaptains.Tag = selected == NavCaptains ? "active" : null;
        NavGeneral.Tag = selected == NavGeneral ? "active" : null;
        NavService.Tag = selected == NavService ? "active" : null;
        NavView.Tag = selected == NavView ? "active" : null;
        NavInvoice.Tag = selected == NavInvoice ? "active" : null;
        NavKot.Tag = selected == NavKot ? "active" : null;
        NavPrint.Tag = selected == NavPrint ? "active" : null;
        NavOnline.Tag = online ? "active" : null;
        NavHelp.Tag = selected == NavHelp ? "active" : null;
        NavApps.Tag = selected == NavApps ? "active" : null;
        NavQrOrder.Tag = selected == NavQrOrder ? "active" : null;

        // Apps takes a localized title; other sections use the button's text when its Content is a
        // string, else the generic settings title.
        if (SettingsTitle != null)
            SettingsTitle.Text = selected == NavApps ? Loc.T("apps_title")
                : selected.Content as string ?? Loc.T("nav_settings");
        // Loads are fire-and-forget; the tasks are discarded, and each loader handles its own
        // errors.
        if (selected == NavApps) _ = PaintAppsAsync();
        if (selected == NavQrOrder) _ = LoadQrOrderAsync();

        if (RestaurantFolderBtn != null)
            RestaurantFolderBtn.Visibility = selected == NavAccount ? Visibility.Visible : Visibility.Collapsed;
        // These sections refresh their data each time they are shown, not only once.
        if (selected == NavGeneral)
        {
            PaintStationPins();
            PaintWaitingSetting();
        }
        if (selected == NavService) LoadServiceSettings();
        if (selected == NavPrint) ShowSavedPrinters();
    }

    // Just show what's saved on the disk — no hunting, nothing to tap.
    private void ShowSavedPrinters()
    {
        // The previous flag value is restored rather than cleared, so a call made inside a wider
        // binding pass leaves the flag true.
        var was = _binding;
        _binding = true;
        try
        {
            var d = PosStore.Current.Print;
            FillPrinters(d.PrinterName);
            FillPaperPrinters(d.PrinterName);
            FillKotPrinters(d.KotPrinterName);
        }
        finally { _binding = was; }
    }

    /// <summary>Jump straight to the Online orders panel.</summary>
    public void ShowOnline() => ShowSection(NavOnline);

    private async System.Threading.Tasks.Task PaintAppsAsync()
    {
        // The Captain app is owned by the outlet's own branch settings on the
        // server — so it stays the truth even if this desktop was configured
        // before it resolved the restaurant as Captain.
        bool captain = string.Equals(SqliteStore.Current.GetKv("app_mode"), "captain",
            StringComparison.OrdinalIgnoreCase);
        try
        {
            // Without an outlet code the server lookup is skipped and the locally stored mode
            // stands.
            var code = AppSettings.OutletCode;
            if (!string.IsNullOrWhiteSpace(code))
            {
                var look = await ApiClient.Current.GetAsync<OutletLookupResponse>(
                    $"/outlets/lookup?code={Uri.EscapeDataString(code)}");
                if (look.Outlet != null)
                {
                    // The server's mode is saved through the store, so later checks of the stored
                    // mode, such as AppDownload_Click, see it.
                    PosStore.Current.ApplyAppMode(look.Outlet.AppMode);
                    captain = string.Equals(look.Outlet.AppMode, "captain",
                        StringComparison.OrdinalIgnoreCase);
                }
            }
        }
        catch { /* the apps list itself is what matters */ }

        AppsNote.Text = captain
            ? "Download the phone app and install it."
            : "These apps are shown only. Download is available when this restaurant is set to Captain.";

        // An empty list is the fallback: rows then show their fallback labels with disabled
        // download buttons.
        var apps = new List<AppCatalogItem>();
        try
        {
            var res = await ApiClient.Current.GetAsync<AppCatalogResponse>("/apps");
            if (res.Apps != null) apps = res.Apps;
        }
        catch { /* show the nudge lines even if the catalog didn't load */ }

        PaintAppRow(apps, "captain", CaptainAppLabel, CaptainAppLogo, CaptainAppDownload,
            "Captain app", captain);
        PaintAppRow(apps, "kitchen", KitchenAppLabel, KitchenAppLogo, KitchenAppDownload,
            "Kitchen app", captain);
        PaintAppRow(apps, "owner", OwnerAppLabel, OwnerAppLogo, OwnerAppDownload,
            "Owner app", captain);
    }

    private static void PaintAppRow(List<AppCatalogItem> apps, string kind, TextBlock label, Image logo, Button button, string fallback, bool captain)
    {
        AppCatalogItem? app = null;
        // The first catalog entry whose Kind matches, ignoring case, wins; later duplicates are
        // ignored.
        foreach (var a in apps)
        {
            if (string.Equals(a.Kind, kind, StringComparison.OrdinalIgnoreCase))
            {
                app = a;
                break;
            }
        }

        label.Text = string.IsNullOrWhiteSpace(app?.Label) ? fallback : app!.Label;
        var url = app?.FileUrl ?? "";
        // The URL rides on the button's Tag for AppDownload_Click to read.
        button.Tag = url;
        // Download needs all four: Captain mode, a catalog entry, Ready set, and a non-blank URL.
        button.IsEnabled = captain && app != null && app.Ready && !string.IsNullOrWhiteSpace(url);

        // The old logo is cleared first, so a missing or failing logo leaves the row blank instead
        // of showing a previous image.
        logo.Source = null;
        if (string.IsNullOrWhiteSpace(app?.LogoUrl)) return;
        try
        {
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // A malformed logo URL throws here and lands in the catch, which leaves the logo
            // empty.
            bmp.UriSource = new Uri(app!.LogoUrl!);
            bmp.EndInit();
            logo.Source = bmp;
        }
        catch { logo.Source = null; }
    }

    private async void AppDownload_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string url || string.IsNullOrWhiteSpace(url)) return;
        // The stored mode is checked again at click time, so a button painted earlier does nothing
        // once the mode is no longer Captain.
        if (!string.Equals(SqliteStore.Current.GetKv("app_mode"), "captain", StringComparison.OrdinalIgnoreCase))
            return;
        var label = btn.Content;
        try
        {
            btn.IsEnabled = false;
            btn.Content = "App is downloading 0%";
            var fileName = "evvovik-app.apk";
            // The file name comes from the URL's last path segment, unescaped. For example,
            // ".../files/captain%20app.apk" saves as "captain app.apk"; a blank segment keeps the
            // default.
            if (Uri.TryCreate(url, UriKind.Absolute, out var fileUri))
            {
                var name = Path.GetFileName(Uri.UnescapeDataString(fileUri.LocalPath));
                if (!string.IsNullOrWhiteSpace(name)) fileName = name;
            }
            var downloads = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(downloads);
            var path = Path.Combine(downloads, fileName);
            // Bytes go to a ".part" file and are moved over the final name only when complete,
            // replacing any earlier copy.
            var part = path + ".part";
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(20) };
            // ResponseHeadersRead returns once the headers arrive, so the body streams in chunks
            // instead of being buffered whole; the 20-minute timeout covers large files.
            using var response = await http.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            await using var input = await response.Content.ReadAsStreamAsync();
            await using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[80 * 1024];
                long got = 0;
                var shown = -1;
                while (true)
                {
                    var read = await input.ReadAsync(buffer);
                    if (read == 0) break;
                    await output.WriteAsync(buffer.AsMemory(0, read));
                    got += read;
                    // The percentage is capped at 99 until the file is moved into place. An
                    // unknown or zero length gives -1, shown as text without a number. For
                    // example, 512,000 of 1,000,000 bytes shows 51%.
                    var pct = total is > 0
                        ? (int)Math.Min(99, got * 100 / total.Value)
                        : -1;
                    // The button text is only rewritten when the displayed value changes, not on
                    // every chunk.
                    if (pct != shown)
                    {
                        shown = pct;
                        btn.Content = pct < 0 ? "App is downloading" : $"App is downloading {pct}%";
                    }
                }
            }
            File.Move(part, path, true);
            btn.Content = "App is downloading 100%";
            // Reveal it so the owner can carry it to the Captain phone.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"")
                { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Any failure lands here, including a failed Explorer launch after the file was
            // already saved.
            MessageBox.Show(ex.Message, Loc.T("apps_title"));
        }
        finally
        {
            // The label is restored whether the download worked or not. Enabled is re-derived from
            // the current stored mode and the Tag, and Ready is not rechecked.
            btn.Content = label ?? "Download";
            btn.IsEnabled = string.Equals(
                    SqliteStore.Current.GetKv("app_mode"), "captain", StringComparison.OrdinalIgnoreCase)
                && btn.Tag is string tag && !string.IsNullOrWhiteSpace(tag);
        }
    }

    /// <summary>Jump straight to the Connection panel (used by the footer hint).</summary>
    public void ShowConnection() => ShowSection(NavConnection);

    private void PaintStationPins()
    {
        var pickup = PosStore.Current.StationPin("pickup");
        var general = PosStore.Current.StationPin("general");
        // A station with no PIN shows a dash.
        PickupPinLabel.Text = string.IsNullOrWhiteSpace(pickup) ? "—" : pickup;
        GeneralPinLabel.Text = string.IsNullOrWhiteSpace(general) ? "—" : general;
    }

    private async void GeneratePickupPin_Click(object sender, RoutedEventArgs e)
        => await GeneratePin("pickup");

    private async void GenerateGeneralPin_Click(object sender, RoutedEventArgs e)
        => await GeneratePin("general");

    /// <summary>
    /// The PINs are repainted only after a successful generation; on failure the old labels stay
    /// and a warning is shown.
    /// </summary>
    private async System.Threading.Tasks.Task GeneratePin(string kind)
    {
        try
        {
            await PosStore.Current.GenerateStationPinAsync(kind);
            PaintStationPins();
        }
        catch (Exception ex)
        {
            AppAlert.Show(ex.Message, Loc.T("generate_pin"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow main) main.LogoutCurrent();
    }

    /// <summary>
    /// Each tick refreshes the captain list, and repaints private mode only while the box is
    /// checked.
    /// </summary>
    private void PresenceTick(object? sender, EventArgs e)
    {
        BindCaptains();
        if (PrivateModeBox?.IsChecked == true) PaintPrivateMode();
    }

    private void QrDownloadZip_Click(object sender, RoutedEventArgs e)
    {
        // If no row has a URL, ReadyQrRows has already set the note and nothing is saved.
        var rows = ReadyQrRows();
        if (rows.Count == 0) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "ZIP (*.zip)|*.zip",
            FileName = "Evvovik-QR.zip"
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // Each entry in the zip is named from the table text and serial number, with the
            // outlet name passed as the sheet title.
            QrOrderSheet.Zip(dlg.FileName, OutletTitle(),
                rows.Select(row => (QrOrderSheet.FileName(row.TableText, row.Sr), row.TableText, row.Url)).ToList());
        }
        catch (Exception ex)
        {
            if (QrOrderNote != null) QrOrderNote.Text = ex.Message;
        }
    }

    private void QrDownloadOne_Click(object sender, MouseButtonEventArgs e)
    {
        // Marking the event handled stops the mouse press from also reaching the grid row beneath
        // it.
        e.Handled = true;
        // Rows without a URL have no QR to draw and are skipped silently.
        if (sender is not FrameworkElement el || el.Tag is not QrOrderLine row || string.IsNullOrWhiteSpace(row.Url)) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PNG (*.png)|*.png",
            FileName = QrOrderSheet.FileName(row.TableText, row.Sr)
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            File.WriteAllBytes(dlg.FileName, QrOrderSheet.Png(OutletTitle(), row.TableText, row.Url));
        }
        catch (Exception ex)
        {
            if (QrOrderNote != null) QrOrderNote.Text = ex.Message;
        }
    }

    private List<QrOrderLine> ReadyQrRows()
    {
        // A missing grid or an ItemsSource of another type counts as empty, and rows without a URL
        // are dropped.
        var rows = (QrOrderGrid?.ItemsSource as IEnumerable<QrOrderLine> ?? Array.Empty<QrOrderLine>())
            .Where(row => !string.IsNullOrWhiteSpace(row.Url))
            .ToList();
        if (rows.Count == 0 && QrOrderNote != null) QrOrderNote.Text = Loc.T("qr_order_none");
        return rows;
    }

    /// <summary>
    /// A missing outlet name becomes an empty title.
    /// </summary>
    private static string OutletTitle() => (AppSettings.OutletName ?? "").Trim();
}

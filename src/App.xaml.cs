namespace evvoVik;

using System.Windows;
using System.Windows.Threading;
using evvoVik.Bridge;
using evvoVik.Connectivity;
using evvoVik.Data;
using evvoVik.Views;
using Velopack;

public partial class App : Application
{
    // Velopack's install and update hooks run first, before any window or store is opened.
    static App() => VelopackApp.Build().Run();

    // Downloaded update held between the startup check and a click.
    static readonly SemaphoreSlim UpdateGate = new(1, 1);
    static UpdateManager? _readyManager;
    static UpdateInfo? _readyUpdate;
    static Task? _downloadTask;
    static bool _updateDownloaded;
    static int _downloadPercent;
    static bool _applyingUpdate;
    static bool _clickStarted;

    protected override async void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += OnUiException;

        // Leaky background work must never end the app or its open users.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            AppGuard.Note(args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            AppGuard.Note(args.Exception);
            // Observed so the finalizer never escalates the unobserved task exception.
            args.SetObserved();
        };

        ShutdownMode = ShutdownMode.OnMainWindowClose;
        base.OnStartup(e);

        try
        {
            PosStore.Current.Initialize();
        }
        catch (Exception ex)
        {
            AppGuard.Write(ex);
            AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }

        Loc.Current.Changed += () =>
        {
            PosStore.Current.ApplyUiLanguage();
        };
        Loc.Current.Load();

        RelayClient.OnConnected = () =>
        {
            if (PosStore.Current.PrivateMode)
            {
                RelayClient.Current.PublishEvent("tables.updated", PosStore.Current.LocalTables());
            }
            else
            {
                RelayClient.Current.PublishEvent("mode.online", new { online = true, saved = false });
            }
            RelayClient.Current.PublishEvent("menu.updated", PosStore.Current.LocalMenu());
        };
        LocalConnectivity.StartAsync();

        // The machine's first sight of the exe favors the device's own POS when one is stored.
        await ShowFirstWindowAsync().ConfigureAwait(true);

        // After the window, never inside it.
        _ = CheckForUpdatesAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Swallowed so connectivity still stops if saving the store fails.
        try { SqliteStore.Current.PersistRunningFile(); } catch { }
        LocalConnectivity.Stop();
        base.OnExit(e);
    }

    static async Task ShowFirstWindowAsync()
    {
        // Closing a confirmation must never end the app before any main window exists.
        Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Every start decides from the server.
        RestaurantClaimStatus device;
        try
        {
            device = await PosStore.Current.VerifyStoredRestaurantAsync().ConfigureAwait(true);
        }
        catch
        {
            // A lost cloud must never deny an offline POS that already has its shop;
            // only a first run with nothing at all stays without one.
            device = string.IsNullOrWhiteSpace(PosStore.Current.ResolvedOutletCode())
                ? RestaurantClaimStatus.Unknown
                : RestaurantClaimStatus.Ready;
        }

        var clear = SqliteStore.Current.IsStartLocked();
        // An unknown restaurant never restores POS access, so a first run always lands on the
        // launch screen.
        var posRemembered = device != RestaurantClaimStatus.Unknown && PosAccess.TryRestore();
        Window window = clear
            ? new LaunchWindow(PosStore.Current.LaunchHint, true, false)
            : posRemembered ? new MainWindow() : new LaunchWindow(PosStore.Current.LaunchHint, false, false);
        Current.MainWindow = window;
        // Restored only after the real main window is chosen, so closing that window ends the app
        // again.
        Current.ShutdownMode = ShutdownMode.OnMainWindowClose;

        window.Show();

        // One refresh reconciles everything against the backend truth.
        if (device == RestaurantClaimStatus.Ready) PosStore.Current.RefreshAsync(false, true);
    }

    static event Action<int>? DownloadProgress;

    static async Task CheckForUpdatesAsync()
    {
        try
        {
            // Mutual exclusion only; flags are read after the wait, when they
            // reflect an in-flight click or completion.
            await UpdateGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Any earlier click, pending apply, finished download or running download owns the
                // ready pair; replacing the manager here would split it from the one downloading.
                if (_clickStarted || _applyingUpdate || _updateDownloaded || _downloadTask != null)
                {
                    return;
                }
                var found = await FindUpdateAsync().ConfigureAwait(false);
                // A click that began during the search does its own lookup, so this check
                // publishes nothing once a click has started.
                if (found is not { } pair || _clickStarted)
                {
                    return;
                }
                _readyManager = pair.Item1;
                _readyUpdate = pair.Item2;

                // No download here; a click starts it.
                NoteUpdateReady();
            }
            finally
            {
                UpdateGate.Release();
            }
        }
        catch
        {
            // A failed check stays silent.
        }
    }

    static async Task DownloadOnceAsync()
    {
        try
        {
            var mgr = _readyManager!;
            var update = _readyUpdate!;
            Action<int> onProgress = p =>
            {
                // Kept so an overlay opened mid-download starts from the current percent rather
                // than zero.
                _downloadPercent = p;
                DownloadProgress?.Invoke(p);
            };
            await mgr.DownloadUpdatesAsync(update, onProgress).ConfigureAwait(false);
            _updateDownloaded = true;
            _downloadPercent = 100;
            DownloadProgress?.Invoke(100);
        }
        catch
        {
            // Clear the task so a later click can retry, then surface to the awaiter.
            _downloadTask = null;
            throw;
        }
    }

    internal static async Task CheckForUpdatesInteractiveAsync()
    {
        _clickStarted = true;
        UpdateDownloadOverlay? overlay = null;
        UpdateSearchDialog? searching = null;
        var hold = false;
        // Progress that arrives before the overlay exists is dropped; the overlay is seeded from
        // the stored percent instead.
        Action<int> onProgress = percent => overlay?.SetPercent(percent);
        DownloadProgress += onProgress;
        try
        {
            if (string.IsNullOrWhiteSpace(AppSettings.UpdateFeed))
            {
                AppAlert.Show(Loc.T("update_unavailable"), "Evvovik");
                return;
            }
            searching = UpdateSearchDialog.OpenOverActive();
            // Lets the search dialog render before the wait on the gate.
            await Task.Yield();
            await UpdateGate.WaitAsync().ConfigureAwait(true);
            hold = true;
            if (_applyingUpdate)
            {
                return;
            }
            if (_readyManager == null || _readyUpdate == null)
            {
                var found = await FindUpdateAsync().ConfigureAwait(true);
                if (found is not { } pair)
                {
                    searching.CloseSearch();
                    searching = null;
                    AppAlert.Show(Loc.T("update_latest"), "Evvovik");
                    return;
                }
                _readyManager = pair.Item1;
                _readyUpdate = pair.Item2;
            }
            searching.CloseSearch();
            searching = null;
            // Released before the modal choice so the background check and a second click are not
            // blocked while the dialog waits.
            UpdateGate.Release();
            hold = false;

            if (!_updateDownloaded)
            {
                var version = _readyUpdate!.TargetFullRelease.Version.ToString();
                if (AppAlert.Choose(Loc.T("update_found", version), "Evvovik",
                        Loc.T("update_download"), Loc.T("cancel")) != MessageBoxResult.Yes)
                {
                    return;
                }
                // Re-taken and re-checked because another click may have started applying while
                // the choice was open.
                await UpdateGate.WaitAsync().ConfigureAwait(true);
                hold = true;
                if (_applyingUpdate)
                {
                    return;
                }
                // Only one download runs; a second click awaits the same task instead of starting
                // another.
                if (_downloadTask == null)
                {
                    _downloadTask = DownloadOnceAsync();
                }
            }

            overlay = UpdateDownloadOverlay.OpenOverActive();
            overlay?.SetPercent(_downloadPercent);
            // Read under the gate, then released, so the long await below never holds it.
            var download = _downloadTask;
            // The gate is held here only when the download branch re-took it; an already
            // downloaded update skips that branch.
            if (hold)
            {
                UpdateGate.Release();
                hold = false;
            }
            if (download != null)
            {
                await download.ConfigureAwait(true);
            }
            overlay?.SetPercent(100);
            // Saved before the restart, since applying the update replaces the running process.
            SqliteStore.Current.PersistRunningFile();
            // Makes later clicks and background checks back off; the catch clears it so a failed
            // apply can be retried.
            _applyingUpdate = true;
            var mgr = _readyManager;
            var update = _readyUpdate;
            overlay?.Finish();
            overlay = null;
            if (mgr == null || update == null)
            {
                return;
            }
            mgr.ApplyUpdatesAndRestart(update);
        }
        catch (Exception ex)
        {
            _applyingUpdate = false;
            AppAlert.Show(Loc.T("update_failed", ex.Message), "Evvovik",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            searching?.CloseSearch();
            DownloadProgress -= onProgress;
            overlay?.Finish();
            if (hold)
            {
                UpdateGate.Release();
            }
        }
    }

    internal static bool UpdateReady { get; private set; }
    internal static event Action? UpdateReadyChanged;

    static void NoteUpdateReady()
    {
        // Raised at most once per run, however many checks find an update.
        if (UpdateReady)
        {
            return;
        }
        UpdateReady = true;

        // Raised on the UI thread, where the banner listens.
        var dispatcher = Current?.Dispatcher;
        if (dispatcher == null)
        {
            return;
        }
        if (dispatcher.CheckAccess())
        {
            UpdateReadyChanged?.Invoke();
        }
        else
        {
            dispatcher.BeginInvoke((Action)(() => UpdateReadyChanged?.Invoke()));
        }
    }

    static async Task<(UpdateManager, UpdateInfo)?> FindUpdateAsync()
    {
        var feed = AppSettings.UpdateFeed;
        if (string.IsNullOrWhiteSpace(feed))
        {
            return null;
        }
        var mgr = new UpdateManager(feed);
        var update = await mgr.CheckForUpdatesAsync().ConfigureAwait(false);
        // A null result means no newer release on the feed.
        return update is null ? null : (mgr, update);
    }

    // Quits only when the closing window was the last one. Every window close routes
    // through here so quitting is decided in one place.
    internal static void QuitIfLastWindow(Window closing)
    {
        try
        {
            // A failed inspection falls through to quitting.
            if (Current?.Windows.OfType<Window>().Any(w => w != closing) is true)
            {
                return;
            }
        }
        catch
        {
            // Leaky close inspection never ends the app or its open users.
        }
        // Swallowed so connectivity still stops if saving the store fails.
        try { SqliteStore.Current.PersistRunningFile(); } catch { }
        try
        {
            LocalConnectivity.Stop();
        }
        catch
        {
            // A failed stop must never keep the process alive.
        }
        Environment.Exit(0);
    }

    // Never a silent flash-close: the failure is seen before the window dies.
    // Quiet exceptions are only noted.
    static void OnUiException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Marked handled so the dispatcher keeps running after a visible or quiet failure.
        e.Handled = true;
        var quiet = AppGuard.IsQuiet(e.Exception);
        AppGuard.Note(e.Exception);
        if (quiet)
        {
            return;
        }
        // With no visible main window there is nothing left to keep, so after the alert the
        // process ends with code 1.
        var restarting = Current?.MainWindow is not { IsVisible: true };
        try
        {
            AppAlert.Show(e.Exception.Message, "Evvovik",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch { }
        if (restarting)
        {
            try { LocalConnectivity.Stop(); } catch { }
            Environment.Exit(1);
        }
    }
}

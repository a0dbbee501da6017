using evvoVik.Bridge;
using evvoVik.Connectivity;

namespace evvoVik.Data;

public sealed partial class PosStore
{
    private async Task AfterAuthAsync(bool replaceFromCloud, bool replaceMenuWhenEmpty)
    {
        try
        {
            // Sync off, no claimed restaurant or paused sync all leave the device offline without
            // touching the network.
            if (!CloudSyncEnabled || !SqliteStore.Current.HasClaimedRestaurant || SyncPaused)
            {
                SetOnline(false);
                return;
            }
            // The token copy below only runs after auth succeeds, so the store never holds a token
            // from a failed sign-in.
            await AuthBridge.EnsureAsync().ConfigureAwait(false);
            SqliteStore.Current.SetToken(ApiClient.Current.Token);
            SetOnline(true);
            // replaceFromCloud reconciles the cloud and local queues before downloads.
            if (replaceFromCloud && !PrivateMode && !LocalOnly)
            {
                SqliteStore.Current.ReviveDeadLetterOutbox();
                await DrainOutboxAsync().ConfigureAwait(false);
            }
            // Nothing local has been refreshed yet. Sync one last time so
            // offline work cannot be shadowed by cloud data.
            if (!PrivateMode)
                await PushSnapshotAsync(force: true).ConfigureAwait(false);
            // Revived again after the snapshot push, so entries that failed during it get another
            // chance in the drain below.
            SqliteStore.Current.ReviveDeadLetterOutbox();
            // Queued floor writes are dropped before the drain below.
            SqliteStore.Current.DropQueuedFloorWrites();
            // A local-only device never drains the cloud queue.
            if (!LocalOnly)
                await DrainOutboxAsync().ConfigureAwait(false);
            // Without a live relay, send a heartbeat and poll for incoming orders here.
            if (!RelayClient.Current.IsConnected)
            {
                // Each poll is isolated; one failing ingest must not stop the rest or abort the
                // download.
                try { await DevicesBridge.HeartbeatAsync().ConfigureAwait(false); } catch { }
                if (!LocalOnly)
                {
                    try { await SandboxIngest.PollAsync().ConfigureAwait(false); } catch { }
                    try { await OnlineOrderIngest.PollAsync().ConfigureAwait(false); } catch { }
                }
            }
            try { await WaitlistIngest.PollAsync().ConfigureAwait(false); } catch { }
            // The settings response carries a pending view-mode switch. Apply
            // it before the download so the device lands in its new mode
            // immediately rather than one poll later.
            try
            {
                var settingsResponse = await SettingsBridge.GetAsync().ConfigureAwait(false);
                ApplyViewMode(settingsResponse.Settings);
            }
            catch { /* the next Ensure picks it up */ }
            if (!PrivateMode)
            {
                // Floors are not claimed on this refresh.
                await DownloadCloudIntoPosAsync(replaceMenuWhenEmpty, replaceFromCloud, claimFloors: false)
                    .ConfigureAwait(false);
            }
            else
            {
                // Private mode only pulls the menu.
                await DownloadCloudMenuAsync().ConfigureAwait(false);
            }
            // Commit runs on the UI thread only after every download step finished.
            OnUi(ReloadFromLocalDb);
        }
        catch (Exception ex)
        {
            // An API error with a real HTTP status means the server answered, so the device is not
            // marked offline.
            if (ex is ApiException { Status: > 0 })
                return;
            SetOnline(false);
            if (!PrivateMode)
                OnUi(PromptOfflineOnce);
        }
    }
}

using System.Windows;
using evvoVik.Data;
using evvoVik.Views;

namespace evvoVik;

/// <summary>
/// After sign-in: offers the backups of this restaurant found in the backup folder. True when one
/// was restored, so the cloud does not replace it on opening.
/// </summary>
public static class BackupRestoreWindow
{
    public static bool Offer(Window owner)
    {
        var store = SqliteStore.Current;
        var code = PosStore.Current.ResolvedOutletCode();
        var rows = store.ListBackups(store.BackupFolderOrDefault())
            .Where(r => string.Equals(r.Code, code, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (rows.Count == 0) return false;
        return new RestorePrompt(owner, rows).ShowDialog() == true;
    }
}

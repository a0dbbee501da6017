using System.Windows;
using evvoVik.Data;

namespace evvoVik;

/// <summary>
/// The safety check on closing: offers to save the restaurant's data file to its backup place
/// before the program closes. True lets the window close.
/// </summary>
public static class BackupCloseWindow
{
    public static bool Allow(Window owner)
    {
        var store = SqliteStore.Current;
        if (!store.HasClaimedRestaurant) return true;
        var file = store.BackupFileOrDefault();
        var answer = AppAlert.Choose(Loc.T("backup_close_body", file), Loc.T("backup_close_title"),
            Loc.T("backup_save_close"), Loc.T("backup_close_skip"));
        if (answer == MessageBoxResult.No) return true;
        if (answer != MessageBoxResult.Yes) return false;
        try
        {
            // The full copy, which the restore offer after sign-in lists from this folder and opens live.
            store.WriteRestaurantBackup(Path.GetDirectoryName(file)!);
            return true;
        }
        catch (Exception ex)
        {
            AppAlert.Show(string.IsNullOrWhiteSpace(ex.Message) ? Loc.T("backup_failed") : ex.Message,
                Loc.T("backup_close_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }
}

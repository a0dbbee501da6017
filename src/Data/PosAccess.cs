namespace evvoVik.Data;

/// <summary>
/// The logged-in operator's permissions. Admin: every page and menu.
/// Operator: the pages and menus stored for that operator.
/// </summary>
public static class PosAccess
{
    public static readonly string[] PageKeys =
        ["dashboard", "orders", "kitchen", "menu", "stock", "employees", "reports", "settings"];

    public static readonly string[] MenuKeys =
        ["dashboard", "orders", "kitchen", "menu", "stock", "employees", "reports", "settings", "update"];

    public static bool IsAdmin { get; private set; }
    public static string UserName { get; private set; } = "";              // "" for admin

    private static HashSet<string> _pages = new(StringComparer.OrdinalIgnoreCase);
    private static HashSet<string> _menus = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Restores the stored operator session. When no session is stored, an admin session
    /// is started. Returns false if no restaurant is claimed or the operator is missing.
    /// </summary>
    public static bool TryRestore()
    {
        var st = SqliteStore.Current;
        if (!st.HasClaimedRestaurant) { LoadEmpty(); return false; }
        // Only a missing stored kind starts an admin session. A blank kind stays blank, and Load
        // then rejects it.
        if (st.OperatorKindRaw == null)
        {
            st.SetOperatorSession("admin", "");
        }
        return Load();
    }

    /// <summary>
    /// Loads permissions from the current operator session (SQLite). If the operator is
    /// missing, the session is cleared so the app lands on login.
    /// </summary>
    public static bool Load()
    {
        var st = SqliteStore.Current;
        var kind = st.OperatorKind;
        // Blank kind or no claimed restaurant: every CanOpen/CanShow check returns false.
        if (!st.HasClaimedRestaurant || string.IsNullOrWhiteSpace(kind))
        {
            LoadEmpty();
            return false;
        }

        if (string.Equals(kind, "admin", StringComparison.OrdinalIgnoreCase))
        {
            IsAdmin = true;
            UserName = "";
            _pages = new HashSet<string>(PageKeys, StringComparer.OrdinalIgnoreCase);
            _menus = new HashSet<string>(MenuKeys, StringComparer.OrdinalIgnoreCase);
            return true;
        }

        var row = st.GetOperator(st.OperatorName);
        if (row == null)
        {
            // The stored operator no longer exists, so the session is cleared as well as the
            // permissions.
            st.ClearOperatorSession();
            LoadEmpty();
            return false;
        }

        IsAdmin = false;
        UserName = row.Username;
        // Key case is ignored, and duplicate keys collapse into one.
        _pages = new HashSet<string>(row.Pages, StringComparer.OrdinalIgnoreCase);
        _menus = new HashSet<string>(row.Menus, StringComparer.OrdinalIgnoreCase);
        return true;
    }

    public static bool CanOpen(string key) => IsAdmin || _pages.Contains(key);
    public static bool CanShow(string key) => IsAdmin || _menus.Contains(key);

    /// <summary>First allowed view (CanOpen + CanShow), for startup / post-login.</summary>
    public static string? FirstPage()
    {
        // PageKeys order decides the start page. "update" exists only in MenuKeys, so it is never
        // returned.
        foreach (var key in PageKeys)
            if (CanOpen(key) && CanShow(key)) return key;
        // Fallback when no page is both openable and shown in the menu: the first openable page is
        // returned even though its menu entry is hidden.
        foreach (var key in PageKeys)
            if (CanOpen(key)) return key;
        return null;
    }

    private static void LoadEmpty()
    {
        IsAdmin = false;
        UserName = "";
        _pages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _menus = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}

using System.Text.Json.Serialization;
using System.Threading.Tasks;
using evvoVik.Data;

namespace evvoVik.Bridge;

public static class MenuBridge
{
    /// <summary>
    /// Server reply to a favourite toggle: the item's new favourite state.
    /// </summary>
    public class FavResponse
    {
        [JsonPropertyName("fav")]
        public bool Fav { get; set; }
    }

    /// <param name="admin">false = app/KDS fetch.
    /// true = admin editor.</param>
    public static Task<MenuResponse> CatalogAsync(bool admin = false)
        => ApiClient.Current.GetAsync<MenuResponse>(admin ? "/menu?admin=1&register=1" : "/menu");

    /// <summary>Replace this POS's sold menu with what the owner loaded on the server.
    /// POST not GET: registering the outlet is a write, so an automatic (read-only) refresh
    /// can never claim a restaurant by accident — only this deliberate action can.</summary>
    public static Task<MenuResponse> PullFromServerAsync()
        => ApiClient.Current.PostAsync<MenuResponse>("/menu/pull-from-server", new { });

    /// <summary>Menu display-language setting (Eng / Hindi / Both). Server is source of truth.</summary>
    public static Task<object> UpdateMenuLangAsync(int menuId, string langMode)
        => ApiClient.Current.PatchAsync<object>($"/menu/menus/{menuId}", new { lang_mode = langMode });

    public static Task<object> UpdateItemAsync(int id, UpdateItemPayload body)
        => ApiClient.Current.PatchAsync<object>($"/menu/items/{id}", body);

    /// <summary>
    /// Item and category deletes send live=1 to the server.
    /// </summary>
    public static Task<object> DeleteItemAsync(int id)
        => ApiClient.Current.DeleteAsync<object>($"/menu/items/{id}?live=1");

    public static Task<FavResponse> ToggleFavoriteAsync(int id)
        => ApiClient.Current.PostAsync<FavResponse>($"/menu/favorites/{id}", new { });

    /// <summary>
    /// Counts the server reports for a menu file import.
    /// </summary>
    public class ImportResult
    {
        [JsonPropertyName("added")] public int Added { get; set; }
        [JsonPropertyName("updated")] public int Updated { get; set; }
        [JsonPropertyName("skipped")] public int Skipped { get; set; }
        [JsonPropertyName("menus")] public int Menus { get; set; }
        [JsonPropertyName("categories_created")] public int CategoriesCreated { get; set; }
    }

    public static Task<JsonId> CreateItemAsync(CreateItemPayload body, string? idem = null)
        => ApiClient.Current.PostAsync<JsonId>("/menu/items", body, idem);

    // KDS printer routing for a brand-new category. Sending 0 omits it, which
    // keeps the server default.
    public static Task<JsonId> CreateCategoryAsync(string name, string? idem = null, int menuId = 0, int kotPrinterId = 0)
        => ApiClient.Current.PostAsync<JsonId>("/menu/categories",
            new { name, visible = true, menu_id = menuId > 0 ? menuId : (int?)null, kot_printer_id = kotPrinterId > 0 ? kotPrinterId : (int?)null },
            idem);

    public static Task<object> UpdateCategoryAsync(int id, object body)
        => ApiClient.Current.PatchAsync<object>($"/menu/categories/{id}", body);

    public static Task<object> DeleteCategoryAsync(int id)
        => ApiClient.Current.DeleteAsync<object>($"/menu/categories/{id}?live=1");

    /// <summary>
    /// Sends the file at filePath to the import endpoint and returns the counts.
    /// </summary>
    public static Task<ImportResult> ImportFileAsync(string filePath)
        => ApiClient.Current.UploadAsync<ImportResult>("/menu/import", filePath);
}

/*
 * Wraps the outlet settings and KOT-printer endpoints of the shared API client. Saving settings
 * sends a caller-built body by PATCH and returns the settings response. KOT-printer create, update
 * and delete return the same list type as the KOT-printer list call.
 */
using System.Threading.Tasks;

namespace evvoVik.Bridge;

public static class SettingsBridge
{
    public static Task<SettingsResponse> GetAsync()
        => ApiClient.Current.GetAsync<SettingsResponse>("/settings");

    public static Task<SettingsResponse> SaveAsync(object body)
        => ApiClient.Current.PatchAsync<SettingsResponse>("/settings", body);

    /// <summary>
    /// The general printer list and the KOT-printer list come from separate endpoints with separate
    /// response types.
    /// </summary>
    public static Task<PrinterListResponse> PrintersAsync()
        => ApiClient.Current.GetAsync<PrinterListResponse>("/settings/printers");

    public static Task<KotPrinterListResponse> KotPrintersAsync()
        => ApiClient.Current.GetAsync<KotPrinterListResponse>("/settings/kot-printers");

    public static Task<KotPrinterListResponse> CreateKotPrinterAsync(object body)
        => ApiClient.Current.PostAsync<KotPrinterListResponse>("/settings/kot-printers", body);

    public static Task<KotPrinterListResponse> UpdateKotPrinterAsync(int id, object body)
        => ApiClient.Current.PatchAsync<KotPrinterListResponse>($"/settings/kot-printers/{id}", body);

    public static Task<KotPrinterListResponse> DeleteKotPrinterAsync(int id)
        => ApiClient.Current.DeleteAsync<KotPrinterListResponse>($"/settings/kot-printers/{id}");
}

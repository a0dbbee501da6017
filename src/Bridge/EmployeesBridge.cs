/*
 * Maps employee list, create, update and delete onto REST calls through the shared API client.
 * Only create forwards an optional idempotency key, and update and delete return untyped results.
 */
using System.Threading.Tasks;

namespace evvoVik.Bridge;

public static class EmployeesBridge
{
    public static Task<EmployeeListResponse> ListAsync()
        => ApiClient.Current.GetAsync<EmployeeListResponse>("/employees");

    public static Task<JsonId> CreateAsync(CreateEmployeePayload body, string? idem = null)
        => ApiClient.Current.PostAsync<JsonId>("/employees", body, idem);

    public static Task<object> UpdateAsync(int id, object body)
        => ApiClient.Current.PatchAsync<object>($"/employees/{id}", body);

    public static Task<object> DeleteAsync(int id)
        => ApiClient.Current.DeleteAsync<object>($"/employees/{id}");
}

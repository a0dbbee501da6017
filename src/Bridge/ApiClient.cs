using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace evvoVik.Bridge;

/// <summary>A cloud reply that was not a success; Status 0 means the server was not reached.</summary>
public class ApiException : Exception
{
    public int Status { get; set; }

    public ApiException(string message, int status, Exception? inner = null) : base(message, inner)
    {
        Status = status;
    }
}

/// <summary>
/// The cloud API client: JSON over HTTP to <see cref="AppSettings.ApiBase"/>, read at each call,
/// with the signed-in token as a bearer header.
/// </summary>
public sealed class ApiClient
{
    public static ApiClient Current { get; } = new();

    private static readonly HttpClient Http = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public string? Token { get; set; }

    public Task<T> GetAsync<T>(string path) => SendAsync<T>(HttpMethod.Get, path, null, null);

    public Task<T> PostAsync<T>(string path, object? body, string? idem = null) =>
        SendAsync<T>(HttpMethod.Post, path, JsonBody(body), idem);

    public Task<T> PatchAsync<T>(string path, object? body) =>
        SendAsync<T>(HttpMethod.Patch, path, JsonBody(body), null);

    public Task<T> DeleteAsync<T>(string path) => SendAsync<T>(HttpMethod.Delete, path, null, null);

    /// <summary>Sends the file as the "file" part of a multipart form.</summary>
    public Task<T> UploadAsync<T>(string path, string filePath)
    {
        var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(File.ReadAllBytes(filePath));
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        form.Add(file, "file", Path.GetFileName(filePath));
        return SendAsync<T>(HttpMethod.Post, path, form, null);
    }

    /// <summary>Whether the cloud answers at all, whatever it answers.</summary>
    public async Task<bool> IsReachableAsync()
    {
        using var cts = new CancellationTokenSource(AppSettings.Timeout);
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, Url(""));
            using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return false;
        }
    }

    private static HttpContent? JsonBody(object? body) =>
        body is null ? null : new StringContent(JsonSerializer.Serialize(body, body.GetType()), Encoding.UTF8, "application/json");

    private static string Url(string path) =>
        AppSettings.ApiBase.TrimEnd('/') + (path.Length == 0 || path.StartsWith('/') ? path : "/" + path);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, HttpContent? content, string? idem)
    {
        using var req = new HttpRequestMessage(method, Url(path)) { Content = content };
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (!string.IsNullOrWhiteSpace(Token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        if (!string.IsNullOrWhiteSpace(idem))
            req.Headers.TryAddWithoutValidation("Idempotency-Key", idem);

        using var cts = new CancellationTokenSource(AppSettings.Timeout);
        HttpResponseMessage res;
        string text;
        try
        {
            res = await Http.SendAsync(req, cts.Token).ConfigureAwait(false);
            text = await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new ApiException(ex.Message, 0, ex);
        }
        catch (OperationCanceledException ex)
        {
            throw new ApiException("The server did not answer in time.", 0, ex);
        }

        using (res)
        {
            if (!res.IsSuccessStatusCode)
                throw new ApiException(ErrorMessage(text) ?? $"{(int)res.StatusCode} {res.ReasonPhrase}", (int)res.StatusCode);
            if (string.IsNullOrWhiteSpace(text))
                return default!;
            try
            {
                return JsonSerializer.Deserialize<T>(text, Json)!;
            }
            catch (JsonException ex)
            {
                throw new ApiException("The server sent a reply that could not be read.", (int)res.StatusCode, ex);
            }
        }
    }

    /// <summary>The server's own message in an error body ({"error": …} or {"message": …}).</summary>
    private static string? ErrorMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            foreach (var name in new[] { "error", "message", "detail" })
                if (doc.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(value.GetString()))
                    return value.GetString();
        }
        catch (JsonException) { }
        return null;
    }
}

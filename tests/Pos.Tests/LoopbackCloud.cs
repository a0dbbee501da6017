using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace evvoVik.Tests;

/// <summary>
/// A small HTTP and WebSocket server on a loopback address that stands for the cloud in a test; the test gives
/// the handler. 127.0.0.2 because the program rewrites 127.0.0.1 and localhost.
/// </summary>
internal sealed class LoopbackCloud : IAsyncDisposable
{
    private readonly WebApplication _app;

    public string BaseUrl { get; }

    private LoopbackCloud(WebApplication app, string baseUrl)
    {
        _app = app;
        BaseUrl = baseUrl;
    }

    public static async Task<LoopbackCloud> StartAsync(RequestDelegate handler)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.2:0");
        var app = builder.Build();
        app.UseWebSockets();
        app.Run(handler);
        await app.StartAsync();
        return new LoopbackCloud(app, app.Urls.First().TrimEnd('/') + "/api");
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

/*
 * Runs the shared ApiClient against a LoopbackCloud server whose handler each test supplies. The
 * handler records what arrived and answers with canned JSON or a chosen status. The tests cover
 * the bearer and idempotency headers, the path prefix, the JSON body, typed replies, error replies
 * becoming ApiException, a server that does not answer, and multipart upload. AppSettings.ApiBase
 * and ApiClient.Current are shared by the whole process. InitializeAsync saves the base and
 * DisposeAsync puts it back and clears the token, so one test's address and token do not carry
 * into the next.
 */
using System.Text.Json;
using evvoVik.Bridge;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace evvoVik.Tests;

public class ApiClientTests : IAsyncLifetime
{
    /// <summary>
    /// The ApiBase seen before the test, restored in DisposeAsync.
    /// </summary>
    private string _apiBase = "";

    public Task InitializeAsync()
    {
        _apiBase = AppSettings.ApiBase;
        return Task.CompletedTask;
    }

    public Task DisposeAsync()
    {
        AppSettings.ApiBase = _apiBase;
        // Clears the "t1" token set by the POST test so later requests send no leftover bearer
        // token.
        ApiClient.Current.Token = null;
        return Task.CompletedTask;
    }

    [Fact]
    public async Task Post_SendsTokenKeyAndBody_AndReadsTypedReply()
    {
        // Filled in by the server's handler and read after the call returns; each stays null if no
        // request reached the server.
        string? auth = null, key = null, body = null, path = null;
        await using var cloud = await LoopbackCloud.StartAsync(async ctx =>
        {
            auth = ctx.Request.Headers.Authorization;
            key = ctx.Request.Headers["Idempotency-Key"];
            path = ctx.Request.Path;
            body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            // The reply nests a user and an outlet, and uses the snake_case field bill_edit, which
            // the typed read must land in Outlet.BillEdit.
            await ctx.Response.WriteAsync("""{"token":"t2","user":{"name":"Ravi"},"outlet":{"code":"TST01","bill_edit":true}}""");
        });
        AppSettings.ApiBase = cloud.BaseUrl;
        ApiClient.Current.Token = "t1";

        // The third argument is the idempotency key, expected back as the Idempotency-Key header;
        // the body type need not match the route for this check.
        var reply = await ApiClient.Current.PostAsync<LoginResponse>("/auth/login",
            new CreateEmployeePayload { Name = "Ravi", Role = "captain" }, "key-1");

        Assert.Equal("Bearer t1", auth);
        Assert.Equal("key-1", key);
        // The call names "/auth/login", but the server sees "/api/auth/login" because BaseUrl ends
        // in /api and the path is appended to it.
        Assert.Equal("/api/auth/login", path);
        using var sent = JsonDocument.Parse(body!);
        Assert.Equal("captain", sent.RootElement.GetProperty("role").GetString());
        Assert.Equal(("t2", "Ravi", "TST01", true), (reply.Token, reply.User?.Name, reply.Outlet?.Code, reply.Outlet?.BillEdit));
    }

    [Fact]
    public async Task ErrorReply_BecomesApiExceptionWithStatusAndMessage()
    {
        await using var cloud = await LoopbackCloud.StartAsync(async ctx =>
        {
            // One handler serves both calls: a path ending in /dup gets 409 with a JSON error, any
            // other path gets 500 with the plain text "oops".
            ctx.Response.StatusCode = ctx.Request.Path.Value!.EndsWith("/dup") ? 409 : 500;
            await ctx.Response.WriteAsync(ctx.Response.StatusCode == 409 ? """{"error":"Already taken"}""" : "oops");
        });
        AppSettings.ApiBase = cloud.BaseUrl;

        var conflict = await Assert.ThrowsAsync<ApiException>(() => ApiClient.Current.PatchAsync<JsonElement>("/items/dup", new { }));
        // On 409 the exception message is the JSON error field; the 500 body is not JSON, so only
        // its status is checked.
        Assert.Equal((409, "Already taken"), (conflict.Status, conflict.Message));
        var failure = await Assert.ThrowsAsync<ApiException>(() => ApiClient.Current.DeleteAsync<object>("/items/1"));
        Assert.Equal(500, failure.Status);
    }

    [Fact]
    public async Task UnreachableServer_GivesStatusZero()
    {
        string url;
        // The server is disposed straight after starting, leaving a URL on which nothing listens.
        await using (var cloud = await LoopbackCloud.StartAsync(_ => Task.CompletedTask))
            url = cloud.BaseUrl;
        AppSettings.ApiBase = url;

        var ex = await Assert.ThrowsAsync<ApiException>(() => ApiClient.Current.GetAsync<MenuResponse>("/menu"));
        // A failed connection has no HTTP status, so the ApiException carries 0, and
        // IsReachableAsync reports false for the same base.
        Assert.Equal(0, ex.Status);
        Assert.False(await ApiClient.Current.IsReachableAsync());
    }

    [Fact]
    public async Task Upload_SendsTheFileAsMultipart()
    {
        string? name = null, content = null;
        await using var cloud = await LoopbackCloud.StartAsync(async ctx =>
        {
            var form = await ctx.Request.ReadFormAsync();
            var file = form.Files["file"]!;
            name = file.FileName;
            content = await new StreamReader(file.OpenReadStream()).ReadToEndAsync();
            await ctx.Response.WriteAsync("""{"id":7}""");
        });
        AppSettings.ApiBase = cloud.BaseUrl;
        var path = Path.Combine(TempDataRoot.NewFolder("pos-upload"), "menu.csv");
        await File.WriteAllTextAsync(path, "name,price\nTea,20\n");

        var reply = await ApiClient.Current.UploadAsync<JsonElement>("/menu/import", path);

        // The file reaches the server under the form field "file" with its own name and unchanged
        // text.
        Assert.Equal(("menu.csv", "name,price\nTea,20\n"), (name, content));
        Assert.Equal(7, reply.GetProperty("id").GetInt32());
        // Against a live server IsReachableAsync is true, the other side of the unreachable test.
        Assert.True(await ApiClient.Current.IsReachableAsync());
    }
}

using evvoVik.Bridge;
using Xunit;

namespace evvoVik.Tests;

public class AppSettingsTests
{
    [Fact]
    public void NormalizeCloudApiBase_KeepsOnlyAnotherAbsoluteHost()
    {
        var prod = AppSettings.CloudApiBase;
        // Blank, malformed, local-host and production-host values all fall back to the production
        // base, and the host comparison ignores case.
        Assert.Equal(prod, AppSettings.NormalizeCloudApiBase(null));
        Assert.Equal(prod, AppSettings.NormalizeCloudApiBase("   "));
        Assert.Equal(prod, AppSettings.NormalizeCloudApiBase("not a url"));
        Assert.Equal(prod, AppSettings.NormalizeCloudApiBase("http://localhost:5000/api"));
        Assert.Equal(prod, AppSettings.NormalizeCloudApiBase("http://127.0.0.1/api/"));
        Assert.Equal(prod, AppSettings.NormalizeCloudApiBase("http://0.0.0.0:8080"));
        Assert.Equal(prod, AppSettings.NormalizeCloudApiBase("https://EVVOVIK.com/api"));
        // Any other absolute host is kept, trimmed, with its trailing slashes dropped.
        Assert.Equal("https://staging.example.test/api",
            AppSettings.NormalizeCloudApiBase(" https://staging.example.test/api// "));
    }
}

using System.Runtime.CompilerServices;
using Dalmenix.Shop.Models;
using Dalmenix.Shop.Services;
using ShopSite;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalmenix.Shop.Tests;

/// <summary>
/// Starts the stub site on a free loopback port before any test, points SHOP_SITE_URL at it, and
/// sends the caches and the log to a temporary folder.
/// </summary>
internal static class StubSite
{
    public static string Url { get; private set; } = "";

    [ModuleInitializer]
    internal static void Start()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "dalmenix-tests-" + Guid.NewGuid().ToString("N")));
        var app = ShopSiteApp.Build("http://127.0.0.1:0");
        app.StartAsync().GetAwaiter().GetResult();
        Url = app.Urls.First() + "/";
        Environment.SetEnvironmentVariable("SHOP_SITE_URL", Url);
    }

    public static async Task<ApiClient> SignInAsync(string username = "kunde", string password = "kunde123")
    {
        var api = new ApiClient();
        await api.LoginAsync(username, password);
        return api;
    }

    /// <summary>
    /// Runs body with the stub's environment setting name set to value, and clears it after.
    /// </summary>
    public static async Task WithSettingAsync(string name, string value, Func<Task> body)
    {
        Environment.SetEnvironmentVariable(name, value);
        try { await body(); }
        finally { Environment.SetEnvironmentVariable(name, null); }
    }

    public static Product Product(int id, string sku, string name, string shortDescription = "", decimal net = 100m)
        => new(id, sku, name, "", "", "DKK", "", true, "simple", shortDescription, "", new PriceInfo(net * 1.25m, net, false, "", ""), null!, [], [], []);
}

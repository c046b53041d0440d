using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace ElsaNix.Web.Tests.Support;

/// <summary>
/// The single-shop program as its start joins it (Program.Main: migrations, seed, initial admin), on a new
/// database of the SQL Server stand-in and with the services stand-in for the outside services.
/// </summary>
public class ShopHost : WebApplicationFactory<Program>
{
    public const string AdminName = "admin";
    public const string FirstPassword = "ElsaNix-Start-2024";
    public const string AdminPassword = "Shop-Owner-77";

    static ShopHost() =>
        Environment.SetEnvironmentVariable("SQLSERVER_STANDIN_DIR", Path.Combine(Path.GetTempPath(), "elsanix-tests-" + Environment.ProcessId));

    public string Database { get; } = "Shop_" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>Settings beside appsettings.json, as --Key=Value arguments would give them.</summary>
    protected virtual IDictionary<string, string?> Settings => new Dictionary<string, string?>
    {
        ["ConnectionStrings:DbConnection"] = $"Server=127.0.0.1;Database={Database};User ID=sa;Password=x;TrustServerCertificate=True",
        ["Backup:Directory"] = Path.Combine(Path.GetTempPath(), "elsanix-tests-" + Environment.ProcessId, Database + "-backups"),
        ["Activation:Url"] = OutsideServices.Url,
        ["Payments:Zarinpal:BaseUrl"] = OutsideServices.Url,
        ["Platform:Sms:ApiBase"] = OutsideServices.Url,
        ["Storefront:SmsApiBase"] = OutsideServices.Url,
        ["Storefront:TapinBase"] = OutsideServices.Url + "/api/v2/public/order/post/",
    };

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Production");
        foreach (var (key, value) in Settings)
            builder.UseSetting(key, value);
    }

    /// <summary>A scope of the program's own services, for what the tests check below the HTTP gate.</summary>
    public AsyncServiceScope Scope() => Services.CreateAsyncScope();

    /// <summary>Signs the initial admin in, making the forced first change of password once.</summary>
    public async Task<HttpClient> AdminAsync()
    {
        var client = CreateClient();
        var login = await LoginAsync(client, AdminName, AdminPassword);
        if (login is null)
        {
            var first = await LoginAsync(client, AdminName, FirstPassword) ?? throw new InvalidOperationException("initial admin can't sign in");
            Authorize(client, first);
            (await client.PostAsJsonAsync("/api/Auth/change-password", new { currentPassword = FirstPassword, newPassword = AdminPassword })).EnsureSuccessStatusCode();
            login = await LoginAsync(client, AdminName, AdminPassword);
        }
        Authorize(client, login!);
        return client;
    }

    public static async Task<JsonNode?> LoginAsync(HttpClient client, string user, string password)
    {
        var response = await client.PostAsJsonAsync("/api/Auth/login", new { userName = user, password });
        return response.IsSuccessStatusCode ? (await Json(response))!["result"] : null;
    }

    public static void Authorize(HttpClient client, JsonNode login) =>
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)login["token"]!);

    /// <summary>The result of a call that must answer 200.</summary>
    public static async Task<JsonNode> ResultAsync(HttpResponseMessage response)
    {
        Assert.Equal(System.Net.HttpStatusCode.OK, response.StatusCode);
        return (await Json(response))!["result"]!;
    }

    public static async Task<JsonNode?> Json(HttpResponseMessage response) =>
        JsonNode.Parse(await response.Content.ReadAsStringAsync());
}

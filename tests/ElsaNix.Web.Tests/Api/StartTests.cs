/*
 * Checks that a new install comes up on an empty database with health and Swagger reachable. Its
 * seeded admin must change the first password before protected endpoints answer.
 */
using System.Net;
using System.Net.Http.Json;
using ElsaNix.Web.Tests.Support;

namespace ElsaNix.Web.Tests.Api;

public class StartTests
{
    [Fact]
    public async Task A_new_install_starts_on_an_empty_database_and_its_initial_admin_signs_in()
    {
        await using var host = new ShopHost();
        var client = host.CreateClient();

        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/health")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/swagger/v1/swagger.json")).StatusCode);

        var login = await ShopHost.LoginAsync(client, ShopHost.AdminName, ShopHost.FirstPassword);
        // The first sign-in with the initial password flags mustChangePassword.
        Assert.True((bool)login!["mustChangePassword"]!);
        ShopHost.Authorize(client, login);
        // With that token, protected endpoints answer 403 and give the code
        // PASSWORD_CHANGE_REQUIRED.
        var refused = await client.GetAsync("/api/Users");
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Contains("PASSWORD_CHANGE_REQUIRED", await refused.Content.ReadAsStringAsync());

        // The host's admin helper gives a client that the same endpoint then accepts.
        var admin = await host.AdminAsync();
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/Users")).StatusCode);
    }
}

/*
 * Checks ApiClient against TestSetup.Server, where a refused login throws ApiException carrying
 * the server's text, and against an address with no server, where the read calls return null.
 */
using ValnoZo.Services;

namespace ValnoZo.Tests;

public class ApiClientTests
{
    [Fact]
    public async Task Refused_sign_in_gives_ApiException_with_the_servers_text()
    {
        var ex = await Assert.ThrowsAsync<ApiException>(() => TestSetup.Server.LoginAsync("n" + Guid.NewGuid().ToString("N")[..10], "secret1"));
        Assert.Equal("Неверный ник или пароль", ex.Message);
    }

    [Fact]
    public async Task Status_news_and_manifest_are_null_when_no_server_answers()
    {
        var api = TestSetup.NoServer;
        Assert.Null(await api.GetStatusAsync());
        Assert.Null(await api.GetNewsAsync());
        Assert.Null(await api.GetModsAsync());
    }
}

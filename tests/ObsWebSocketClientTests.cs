/*
 * Integration tests that drive ObsWebSocketClient against a running OBS instance. They connect
 * with valid, wrong and empty passwords, write text and image-file settings to inputs and read
 * them back through GetInputSettings, and list the inputs. They also check the exception messages
 * for failed authentication, failed requests and calls made before connecting. Each test owns a
 * new client, which Dispose releases.
 */
using System.Text.Json.Nodes;
using FightScoreboard;
using Xunit;

namespace FightScoreboard.Tests;

/// <summary>
/// Runs against the real OBS Studio that tests/with-obs starts with the config in tests/obs.
/// </summary>
public class ObsWebSocketClientTests : IDisposable
{
    private const string Password = "scoreboard-test";
    private readonly ObsWebSocketClient _client = new();

    public void Dispose() => _client.Dispose();

    private Task ConnectAsync(string password = Password)
    {
        // Uses the default host and port from ObsConnectionConfig, so OBS must be listening there.
        var obs = new ObsConnectionConfig();
        return _client.ConnectAsync(obs.Host, obs.Port, password);
    }

    private async Task<JsonNode?> ReadSettingAsync(string inputName, string key)
    {
        var resp = await _client.CallAsync("GetInputSettings", new JsonObject { ["inputName"] = inputName });
        // Null-conditional access gives null when the response or the key is absent, so the
        // equality assertion fails instead of this line throwing.
        return resp?["inputSettings"]?[key];
    }

    [Fact]
    public async Task ConnectsAndSetsText()
    {
        await ConnectAsync();
        Assert.True(_client.IsConnected);

        await _client.SetTextAsync("P1Name", "Alice");

        Assert.Equal("Alice", (await ReadSettingAsync("P1Name", "text"))?.GetValue<string>());
    }

    [Fact]
    public async Task SetsImageFile()
    {
        await ConnectAsync();

        await _client.SetImageAsync("P1Image", "/tmp/p1.png");

        Assert.Equal("/tmp/p1.png", (await ReadSettingAsync("P1Image", "file"))?.GetValue<string>());
    }

    [Fact]
    public async Task ListsTheSceneInputs()
    {
        await ConnectAsync();

        var inputs = await _client.GetInputListAsync();

        // Sorting first means the assertion does not depend on the order in which the list comes
        // back.
        Assert.Equal(new[] { "P1Image", "P1Name", "P2Name" }, inputs.Order());
    }

    [Theory]
    [InlineData("wrong", "Authentication failed.")]
    [InlineData("", "Your payload's data is missing an `authentication` string")]
    public async Task WrongOrMissingPasswordFailsAuthentication(string password, string reason)
    {
        var ex = await Assert.ThrowsAsync<Exception>(() => ConnectAsync(password));

        Assert.StartsWith("OBS 鉴权失败 (code=4009): " + reason, ex.Message);
        // A failed handshake must leave the client reported as disconnected.
        Assert.False(_client.IsConnected);
    }

    [Fact]
    public async Task FailedRequestThrowsWithCode()
    {
        await ConnectAsync();

        var ex = await Assert.ThrowsAsync<Exception>(() => _client.CallAsync("GetInputSettings",
            new JsonObject { ["inputName"] = "NoSuchInput" }));

        Assert.StartsWith("OBS 请求失败 [GetInputSettings] (code=600): ", ex.Message);
    }

    [Fact]
    public async Task CallBeforeConnectThrows()
    {
        // No ConnectAsync call is made, so the client has to refuse the request itself.
        var ex = await Assert.ThrowsAsync<Exception>(() => _client.CallAsync("GetVersion"));

        Assert.Equal("OBS 未连接", ex.Message);
    }
}

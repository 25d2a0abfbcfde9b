/*
 * Runs ClientQueryClient against the in-process ClientQueryStandIn and a bare listener. It covers
 * a successful identity read, each failure path with its German message, and reading the key from
 * an ini file.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Zaldatro.Ts3VerificationHelper.Tests;

public sealed class ClientQueryClientTests
{
    private const string ApiKey = "AB12-CD34-EF56";

    [Fact]
    public async Task ReadsServerNicknameAndUuidOfTheSelectedTab()
    {
        using var client = new ClientQueryStandIn
        {
            ApiKey = ApiKey, Clid = 5, ServerName = "PG | Main/EU", Nickname = "Max Mustermann", Uuid = "ab+Cd/ef9="
        };

        var identity = await ClientQueryClient.ReadCurrentIdentityAsync(ApiKey, client.Port);

        Assert.Equal(new ClientIdentity("PG | Main/EU", "Max Mustermann", "ab+Cd/ef9="), identity);
    }

    [Fact]
    public async Task EachFailureThrowsWithWhatWentWrong()
    {
        using var client = new ClientQueryStandIn { ApiKey = ApiKey };
        // The message should hold both the local failure text and the client's own msg, unescaped
        // from "invalid\sapikey".
        var wrongKey = await Assert.ThrowsAsync<InvalidOperationException>(() => ClientQueryClient.ReadCurrentIdentityAsync("WRONG-KEY", client.Port));
        Assert.Contains("API-Schlüssel", wrongKey.Message);
        Assert.Contains("invalid apikey", wrongKey.Message);

        client.Connected = false;
        var notConnected = await Assert.ThrowsAsync<InvalidOperationException>(() => ClientQueryClient.ReadCurrentIdentityAsync(ApiKey, client.Port));
        Assert.Contains("mit keinem Server verbunden", notConnected.Message);

        var port = client.Port;
        // After Dispose the listener's port is closed, so the next connect is refused.
        client.Dispose();
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => ClientQueryClient.ReadCurrentIdentityAsync(ApiKey, port));
        Assert.Contains($"Keine Verbindung zum TS3-Client auf Port {port}", refused.Message);

        // A peer that accepts and never answers must not hang the poll.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            // The listener never accepts explicitly and never writes, so reads stall until the
            // five-second ReadTimeout fires; this test takes about that long.
            var timedOut = await Assert.ThrowsAsync<InvalidOperationException>(() => ClientQueryClient.ReadCurrentIdentityAsync(ApiKey, ((IPEndPoint)silent.LocalEndpoint).Port));
            Assert.Contains("nicht rechtzeitig", timedOut.Message);
        }
        finally
        {
            silent.Stop();
        }
    }

    [Fact]
    public void ReadsStoredApiKeyFromClientQueryIni()
    {
        var folder = Directory.CreateTempSubdirectory();
        try
        {
            var ini = Path.Combine(folder.FullName, "clientquery.ini");
            // The trailing space and CRLF line endings check that the value is trimmed.
            File.WriteAllText(ini, "[General]\r\napi_key=ABCD-EFGH-1234 \r\n");

            Assert.Equal("ABCD-EFGH-1234", ClientQueryClient.ReadStoredApiKey(ini));
            // A missing file yields an empty string instead of an exception.
            Assert.Equal("", ClientQueryClient.ReadStoredApiKey(Path.Combine(folder.FullName, "missing.ini")));
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }
}

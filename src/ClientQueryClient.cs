/*
 * Connects over TCP on the loopback address to the TeamSpeak 3 client's local ClientQuery
 * interface, authenticates with an API key, and reads the server name, own nickname and unique
 * identifier of the current connection. ReadCurrentIdentityAsync sends auth, whoami,
 * servervariable and clientvariable in that order through SendAsync, which writes one line and
 * reads up to the status line. The clid from whoami goes into the clientvariable command, so
 * whoami must come before it. All commands share one stream, one reader and one five-second
 * cancellation token. Escape and Unescape convert between plain text and the protocol's backslash
 * sequences, and ReadStoredApiKey separately pulls the key out of an ini file.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Zaldatro.Ts3VerificationHelper;

internal static class ClientQueryClient
{
    /// <summary>
    /// Status id the client returns when it has no server connection; SendAsync gives it its own
    /// message instead of the generic failure text.
    /// </summary>
    private const string NotConnectedError = "1794";
    // Escape sequences of the ClientQuery protocol: Plain[i] travels as '\' + Escaped[i].
    private const string Plain   = "\\/ |\a\b\f\n\r\t\v";
    /// <summary>
    /// Both strings hold eleven characters and must stay aligned index by index; e.g. the space at
    /// index 2 of Plain pairs with 's', so "a b" is sent as "a\sb".
    /// </summary>
    private const string Escaped = "\\/spabfnrtv";

    /// <summary>
    /// Covers the whole exchange in ReadCurrentIdentityAsync, from connect to quit, not each read
    /// separately.
    /// </summary>
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(5);

    public static string ReadStoredApiKey(string configFile)
    {
        try
        {
            // The first line starting with api_key= (any case) wins, with its value trimmed; e.g.
            // "api_key=ABCD " gives "ABCD". Section headers are not checked.
            foreach (var line in File.ReadLines(configFile).Select(line => line.Trim()))
                if (line.StartsWith("api_key=", StringComparison.OrdinalIgnoreCase))
                    return line["api_key=".Length..].Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
        // Reached when no line holds the key or when the listed I/O, access or path errors occur,
        // so callers get an empty key instead of an exception.
        return "";
    }

    public static async Task<ClientIdentity> ReadCurrentIdentityAsync(string apiKey, int port)
    {
        using var timeout = new CancellationTokenSource(ReadTimeout);
        // An InvalidOperationException thrown by SendAsync matches none of the filters below, so
        // the client's own error text reaches the caller unchanged.
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, port, timeout.Token);
            using var stream = client.GetStream();
            using var reader = new StreamReader(stream, Encoding.UTF8);

            // Each answer is read up to its error line, so the greeting is skipped by the first one.
            await SendAsync(stream, reader, "auth apikey=" + Escape(apiKey), "Der TS3-Client hat den API-Schlüssel abgelehnt", timeout.Token);
            // If whoami has no clid field, the next command is sent with an empty "clid=".
            var clid = (await SendAsync(stream, reader, "whoami", "Die eigene Verbindung konnte nicht gelesen werden", timeout.Token)).GetValueOrDefault("clid", "");
            var server = await SendAsync(stream, reader, "servervariable virtualserver_name", "Der Servername konnte nicht gelesen werden", timeout.Token);
            var self = await SendAsync(stream, reader, $"clientvariable clid={clid} client_nickname client_unique_identifier", "Nickname und UUID konnten nicht gelesen werden", timeout.Token);
            // quit is written without reading any reply before the connection is disposed.
            await stream.WriteAsync(Encoding.UTF8.GetBytes("quit\n"), timeout.Token);

            return new ClientIdentity(
                server.GetValueOrDefault("virtualserver_name", ""),
                self.GetValueOrDefault("client_nickname", ""),
                self.GetValueOrDefault("client_unique_identifier", ""));
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionRefused)
        {
            throw new InvalidOperationException($"Keine Verbindung zum TS3-Client auf Port {port}. Läuft TeamSpeak mit aktiviertem ClientQuery-Plugin?", ex);
        }
        catch (OperationCanceledException ex) when (timeout.IsCancellationRequested)
        {
            // Only cancellation by this method's own token becomes the timeout message; other
            // cancellations propagate unchanged.
            throw new InvalidOperationException($"Der TS3-Client auf Port {port} hat nicht rechtzeitig geantwortet.", ex);
        }
        catch (Exception ex) when (ex is IOException or SocketException)
        {
            throw new InvalidOperationException($"Die ClientQuery-Verbindung auf Port {port} ist fehlgeschlagen: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Sends one command and returns the fields of its last data line; a status other than id 0
    /// throws with the client's own message.
    /// </summary>
    private static async Task<Dictionary<string, string>> SendAsync(Stream stream, StreamReader reader, string command, string failure, CancellationToken token)
    {
        await stream.WriteAsync(Encoding.UTF8.GetBytes(command + "\n"), token);
        var data = "";
        while (true)
        {
            // A null line means the peer closed the stream; raising IOException lets the outer
            // catch wrap it with the port.
            var line = (await reader.ReadLineAsync(token) ?? throw new IOException("Der TS3-Client hat die Verbindung getrennt.")).Trim();
            if (!line.StartsWith("error ", StringComparison.Ordinal))
            {
                // Only the last non-empty data line before the status is kept, so earlier lines,
                // such as the greeting read by the first command, are overwritten.
                if (line.Length > 0) data = line;
                continue;
            }

            var status = Parse(line);
            var id = status.GetValueOrDefault("id", "");
            // When no data line came, as for auth, Parse("") returns an empty dictionary.
            if (id == "0") return Parse(data);
            throw new InvalidOperationException(id == NotConnectedError
                ? "Der TS3-Client ist mit keinem Server verbunden."
                : $"{failure}: {status.GetValueOrDefault("msg", "")} (Fehler {id}).");
        }
    }

    /// <summary>
    /// Example: "clid=5 client_nickname=Max\sM" gives clid → "5", client_nickname → "Max M"; only
    /// the first record of a '|'-separated list is read.
    /// </summary>
    private static Dictionary<string, string> Parse(string line)
    {
        var fields = new Dictionary<string, string>();
        // Raw '|' and ' ' only separate records and fields, because inside values they travel as
        // \p and \s.
        foreach (var pair in line.Split('|')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            // A field without '=' maps to an empty string, and a repeated key keeps its last
            // value.
            fields[parts[0]] = parts.Length > 1 ? Unescape(parts[1]) : "";
        }
        return fields;
    }

    private static string Escape(string value)
    {
        var builder = new StringBuilder();
        foreach (var c in value)
        {
            var i = Plain.IndexOf(c);
            // Example: "a/b" becomes "a\/b".
            if (i >= 0) builder.Append('\\').Append(Escaped[i]);
            else builder.Append(c);
        }
        return builder.ToString();
    }

    private static string Unescape(string value)
    {
        var builder = new StringBuilder();
        for (var i = 0; i < value.Length; i++)
        {
            // A lone backslash at the end has no following character and is kept as is.
            if (value[i] == '\\' && i + 1 < value.Length)
            {
                var e = Escaped.IndexOf(value[++i]);
                // An unknown sequence such as \x yields just x, dropping the backslash.
                builder.Append(e >= 0 ? Plain[e] : value[i]);
            }
            else builder.Append(value[i]);
        }
        return builder.ToString();
    }
}

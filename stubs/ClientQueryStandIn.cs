// Stand-in for the ClientQuery interface of the TeamSpeak 3 client, which these machines lack; the
// tests run ClientQueryClient against it. It serves only the commands that ClientQueryClient sends,
// answering from the state a test sets.
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Zaldatro.Ts3VerificationHelper.Tests;

internal sealed class ClientQueryStandIn : IDisposable
{
    private const string Ok = "error id=0 msg=ok";

    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public ClientQueryStandIn()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    public int    Port       => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public string ApiKey     { get; set; } = "";
    public bool   Connected  { get; set; } = true;
    public int    Clid       { get; set; } = 1;
    public string ServerName { get; set; } = "";
    public string Nickname   { get; set; } = "";
    public string Uuid       { get; set; } = "";

    public void Dispose() => _listener.Stop();

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
                _ = ServeAsync(await _listener.AcceptTcpClientAsync());
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var connection = client;
        try
        {
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.UTF8);
            var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n\r", AutoFlush = true };
            await writer.WriteLineAsync("TS3 Client\n\rWelcome to the ClientQuery interface.\n\rUse auth apikey=KEY first.\n\rselected schandlerid=1");
            var authorized = false;
            while (await reader.ReadLineAsync() is { } line)
            {
                var words = line.Trim().Split(' ');
                var answer = words[0] switch
                {
                    "quit"  => null,
                    "auth"  => (authorized = words.Length == 2 && words[1] == "apikey=" + Escape(ApiKey)) ? Ok : Error(520, "invalid apikey"),
                    _ when !authorized => Error(1796, "not authorized"),
                    "whoami" or "servervariable" or "clientvariable" when !Connected => Error(1794, "not connected"),
                    "whoami" => $"clid={Clid} cid=1\n\r{Ok}",
                    "servervariable" when words.Skip(1).SequenceEqual(["virtualserver_name"]) => $"virtualserver_name={Escape(ServerName)}\n\r{Ok}",
                    "clientvariable" when words.Skip(1).SequenceEqual([$"clid={Clid}", "client_nickname", "client_unique_identifier"]) =>
                        $"clid={Clid} client_nickname={Escape(Nickname)} client_unique_identifier={Escape(Uuid)}\n\r{Ok}",
                    _ => Error(256, "command not found")
                };
                if (answer is null) return;
                await writer.WriteLineAsync(answer);
            }
        }
        catch (IOException) { }
    }

    private static string Error(int id, string message) => $"error id={id} msg={Escape(message)}";

    private static string Escape(string value) => value
        .Replace("\\", @"\\").Replace("/", @"\/").Replace(" ", @"\s").Replace("|", @"\p")
        .Replace("\a", @"\a").Replace("\b", @"\b").Replace("\f", @"\f").Replace("\n", @"\n")
        .Replace("\r", @"\r").Replace("\t", @"\t").Replace("\v", @"\v");
}

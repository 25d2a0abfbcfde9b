/*
 * Tests AppSettings persistence and path lookup against a temporary config root: a full save and
 * load round trip, recovery from a corrupt settings file, choice of the clientquery.ini path, and
 * detection of the client executable. The constructor points XDG_CONFIG_HOME at an empty temp
 * folder, and Dispose restores the previous value and deletes the folder.
 */
using System.IO;
using System.Text.Json;
using Xunit;

namespace Zaldatro.Ts3VerificationHelper.Tests;

/// <summary>
/// On Linux ApplicationData follows XDG_CONFIG_HOME, so each test points it at a fresh temp folder
/// and never touches the user's real settings.
/// </summary>
public sealed class AppSettingsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Read before the constructor overrides it. A null value is restored as null, which removes
    /// the variable again.
    /// </summary>
    private readonly string? _previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public AppSettingsTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _root);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousConfigHome);
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Where AppSettings is expected to keep its file under the redirected root; the broken-file
    /// test writes here directly.
    /// </summary>
    private string SettingsFile => Path.Combine(_root, "WelriNia", "settings.json");

    [Fact]
    public void LoadReadsBackEveryFieldThatTrySaveWrote()
    {
        var saved = new AppSettings
        {
            ClientDirectory = "/opt/ts3", QueryConfigFile = "/opt/ts3/config/clientquery.ini", Port = 25700, ApiKey = "KEY-1",
            AutoVerify = false, StartWithWindows = true, StartInTray = true, CloseToTray = true
        };

        Assert.True(saved.TrySave());

        // Compares every public property, so any field that TrySave omits or Load fails to read
        // makes this fail.
        Assert.Equivalent(saved, AppSettings.Load(), strict: true);
    }

    [Fact]
    public void LoadOfBrokenFileGivesDefaultsAndWritesThem()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        File.WriteAllText(SettingsFile, "{ not json");

        var loaded = AppSettings.Load();

        Assert.Equivalent(AppSettings.CreateDefaults(), loaded, strict: true);
        // Reads the file again to show that Load replaced the broken content with valid JSON
        // holding the default port.
        Assert.Equal(AppSettings.DefaultPort, JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFile))!.Port);
    }

    [Fact]
    public void ConfigFileIsTakenFromClientDirectoryElseApplicationData()
    {
        var clientDirectory = Directory.CreateDirectory(Path.Combine(_root, "client")).FullName;
        var fallback = Path.Combine(_root, "TS3Client", "clientquery.ini");
        // With no config folder in the client directory, detection falls back to TS3Client under
        // ApplicationData, which here resolves to _root.
        Assert.Equal(fallback, AppSettings.DetectConfigFile(clientDirectory));

        var inClient = Path.Combine(Directory.CreateDirectory(Path.Combine(clientDirectory, "config")).FullName, "clientquery.ini");
        File.WriteAllText(inClient, "");
        Assert.Equal(inClient, AppSettings.DetectConfigFile(clientDirectory));

        var chosen = Path.Combine(_root, "chosen.ini");
        File.WriteAllText(chosen, "");
        // An existing chosen file is returned as is.
        Assert.Equal(chosen, new AppSettings { ClientDirectory = clientDirectory, QueryConfigFile = chosen }.ResolveConfigFile());
        // A configured file that does not exist is ignored, and detection from ClientDirectory
        // takes over.
        Assert.Equal(inClient, new AppSettings { ClientDirectory = clientDirectory, QueryConfigFile = Path.Combine(_root, "gone.ini") }.ResolveConfigFile());
    }

    [Fact]
    public void ClientExecutableIsFoundInClientDirectory()
    {
        var settings = new AppSettings { ClientDirectory = _root };
        // With no executable present the result is null, not a guessed path.
        Assert.Null(settings.ResolveClientExecutable());

        var executable = Path.Combine(_root, "ts3client_win64.exe");
        File.WriteAllText(executable, "");
        Assert.Equal(executable, settings.ResolveClientExecutable());
    }
}

/*
 * Holds user settings, stored as indented JSON in a folder under roaming application data, and
 * finds the client's folder, executable and query config file. Load falls back to detected
 * defaults and writes them out when the file is missing, unreadable or holds JSON null. The
 * Resolve methods use the stored paths when those exist on disk and detect the paths again
 * otherwise. ApplyAutostart keeps the per-user Run registry value in step with StartWithWindows.
 * Registry and file errors of the caught kinds are swallowed, so callers see defaults, false or no
 * change instead of exceptions.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Zaldatro.Ts3VerificationHelper;

internal sealed class AppSettings
{
    public const string Endpoint     = "https://community.example/ranking/stats/ts3_helper_verify.php";
    public const int    DefaultPort  = 25639;

    private const string ClientExecutable = "ts3client_win64.exe";
    private const string RunKeyPath       = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName     = "WelriNia";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// The folder name reuses RunValueName, so changing the Run entry name also moves the settings
    /// file.
    /// </summary>
    private static string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), RunValueName, "settings.json");

    public string ClientDirectory { get; set; }    = "";
    public string QueryConfigFile { get; set; }    = "";
    public int    Port            { get; set; }    = DefaultPort;
    public string ApiKey          { get; set; }    = "";
    public bool   AutoVerify      { get; set; }    = true;
    public bool   StartWithWindows { get; set; }   = false;
    public bool   StartInTray      { get; set; }   = false;
    public bool   CloseToTray      { get; set; }   = false;

    public void ApplyAutostart()
    {
        try
        {
            // CreateSubKey opens the Run key, or creates it if it is absent.
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKeyPath)!;
            // The path is quoted so it survives spaces. When autostart is off or the process path
            // is unknown, the value is removed, and a missing value is ignored.
            if (StartWithWindows && Environment.ProcessPath is { } path)
                key.SetValue(RunValueName, $"\"{path}\"");
            else
                key.DeleteValue(RunValueName, throwOnMissingValue: false);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException) { }
    }

    public static AppSettings Load()
    {
        try
        {
            // A file containing JSON null deserializes to null and falls through to defaults, the
            // same as a read or parse failure.
            if (File.Exists(SettingsPath) && JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) is { } settings)
                return settings;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }

        var defaults = CreateDefaults();
        // The save result is ignored, so defaults are returned even if writing them fails.
        defaults.TrySave();
        return defaults;
    }

    public static AppSettings CreateDefaults()
    {
        var clientDirectory = DetectClientDirectory();
        return new AppSettings
        {
            ClientDirectory = clientDirectory,
            QueryConfigFile = DetectConfigFile(clientDirectory)
        };
    }

    public bool TrySave()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, JsonOptions));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    public string ResolveConfigFile()
    {
        // For example, if the stored config path is gone and ClientDirectory is empty, the client
        // folder is detected and its config folder is searched, with the roaming path as the last
        // fallback.
        return !string.IsNullOrWhiteSpace(QueryConfigFile) && File.Exists(QueryConfigFile)
            ? QueryConfigFile
            : DetectConfigFile(!string.IsNullOrWhiteSpace(ClientDirectory) && Directory.Exists(ClientDirectory)
                ? ClientDirectory
                : DetectClientDirectory());
    }

    public string? ResolveClientExecutable()
    {
        // The stored directory is tried before detection. Null means neither folder contains the
        // executable.
        foreach (var directory in new[] { ClientDirectory, DetectClientDirectory() })
        {
            if (string.IsNullOrWhiteSpace(directory)) continue;
            var path = Path.Combine(directory, ClientExecutable);
            if (File.Exists(path)) return path;
        }
        return null;
    }

    public static string DetectClientDirectory()
    {
        try
        {
            // A running client process gives its exact folder. Reading MainModule can throw, and
            // those exceptions are caught below so the fixed install folders are tried.
            foreach (var process in Process.GetProcessesByName("ts3client_win64"))
                using (process)
                    if (process.MainModule?.FileName is { } path && !string.IsNullOrWhiteSpace(path))
                        return Path.GetDirectoryName(path)!;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }

        var candidates = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TeamSpeak 3 Client"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "TeamSpeak 3 Client"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "TeamSpeak 3 Client")
        };
        // If no candidate has the executable, the first one is still returned, so the result is
        // never null but may not exist.
        return candidates.FirstOrDefault(path => File.Exists(Path.Combine(path, ClientExecutable))) ?? candidates[0];
    }

    public static string DetectConfigFile(string clientDirectory)
    {
        // A config file inside the client folder wins. The roaming path is returned without
        // checking that it exists.
        var current = Path.Combine(clientDirectory, "config", "clientquery.ini");
        if (File.Exists(current)) return current;

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TS3Client",
            "clientquery.ini");
    }
}

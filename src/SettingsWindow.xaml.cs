/*
 * Dialog that edits the AppSettings object passed in by the main window directly, so saved values
 * reach the caller without anything being returned. The controls are filled from the settings on
 * open, and edits stay in them until Save validates the port, copies every field across, applies
 * autostart and writes to disk. Reset copies fresh defaults the same way and writes at once.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace Zaldatro.Ts3VerificationHelper;

public partial class SettingsWindow : Window
{
    private readonly AppSettings _settings;

    /// <summary>
    /// Set after a successful write by Save or Reset; it remains false if the dialog closes without
    /// one.
    /// </summary>
    internal bool Saved { get; private set; }

    internal SettingsWindow(AppSettings settings)
    {
        _settings = settings;
        InitializeComponent();
        ShowValues(settings);
    }

    private void ShowValues(AppSettings values)
    {
        ClientDirectoryInput.Text = values.ClientDirectory;
        ConfigFileInput.Text = values.QueryConfigFile;
        // The key sits in a PasswordBox, so it is not displayed as plain text.
        ApiKeyInput.Password = values.ApiKey;
        PortInput.Text = values.Port.ToString();
        StartWithWindowsInput.IsChecked = values.StartWithWindows;
        AutoVerifyInput.IsChecked = values.AutoVerify;
        StartInTrayInput.IsChecked = values.StartInTray;
        CloseToTrayInput.IsChecked = values.CloseToTray;
    }

    private void BrowseDirectory_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "TeamSpeak-Hauptverzeichnis wählen",
            InitialDirectory = ClientDirectoryInput.Text
        };
        if (dialog.ShowDialog(this) == true)
        {
            ClientDirectoryInput.Text = dialog.FolderName;
            // Picking a folder also overwrites the config path with one derived from that folder,
            // replacing any path chosen earlier.
            ConfigFileInput.Text = AppSettings.DetectConfigFile(dialog.FolderName);
        }
    }

    private void BrowseConfig_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "clientquery.ini wählen",
            Filter = "clientquery.ini|clientquery.ini|INI-Dateien|*.ini|Alle Dateien|*.*"
        };
        if (dialog.ShowDialog(this) == true)
        {
            ConfigFileInput.Text = dialog.FileName;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Rejected before any field is copied, so an invalid port leaves every setting untouched.
        // Example: "0", "70000" or "abc" fail; "8080" passes.
        if (!int.TryParse(PortInput.Text, out var port) || port is < 1 or > 65535)
        {
            SetMessage("Der Port muss zwischen 1 und 65535 liegen.", isError: true);
            return;
        }

        // Inputs are trimmed; a blank key becomes an empty string, which makes the main window
        // fall back to the key in clientquery.ini.
        _settings.ClientDirectory = ClientDirectoryInput.Text.Trim();
        _settings.QueryConfigFile = ConfigFileInput.Text.Trim();
        _settings.ApiKey = ApiKeyInput.Password.Trim();
        _settings.Port = port;
        // IsChecked is nullable; == true maps an indeterminate box to false.
        _settings.StartWithWindows = StartWithWindowsInput.IsChecked == true;
        _settings.AutoVerify = AutoVerifyInput.IsChecked == true;
        _settings.StartInTray = StartInTrayInput.IsChecked == true;
        _settings.CloseToTray = CloseToTrayInput.IsChecked == true;
        // Autostart is applied before writing, so it takes effect even if the write then fails.
        _settings.ApplyAutostart();
        if (!_settings.TrySave())
        {
            SetMessage("Die Einstellungen konnten nicht gespeichert werden.", isError: true);
            return;
        }

        Saved = true;
        // An explicit key counts as found even without the ini file, since the main window then
        // does not need the file for the key.
        var found = File.Exists(_settings.ResolveConfigFile()) || !string.IsNullOrEmpty(_settings.ApiKey);
        SetMessage(found ? "Gespeichert." : "Gespeichert – aber die clientquery.ini wurde nicht gefunden.", isError: false);
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Reset saves immediately, unlike edits, which need Speichern.
        var fresh = AppSettings.CreateDefaults();
        // Shows the defaults in the controls first, then copies the same values field by field
        // into the shared object, so the main window keeps using the same instance.
        ShowValues(fresh);
        _settings.ClientDirectory = fresh.ClientDirectory;
        _settings.QueryConfigFile = fresh.QueryConfigFile;
        _settings.ApiKey = fresh.ApiKey;
        _settings.Port = fresh.Port;
        _settings.StartWithWindows = fresh.StartWithWindows;
        _settings.AutoVerify = fresh.AutoVerify;
        _settings.StartInTray = fresh.StartInTray;
        _settings.CloseToTray = fresh.CloseToTray;
        _settings.ApplyAutostart();
        if (!_settings.TrySave())
        {
            SetMessage("Die Einstellungen konnten nicht gespeichert werden.", isError: true);
            return;
        }

        Saved = true;
        SetMessage("Alle Einstellungen wurden auf Standard zurückgesetzt.", isError: false);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Closes without copying the control values, so unsaved edits are dropped.
        Close();
    }

    private void SetMessage(string text, bool isError)
    {
        MessageText.Text = text;
        MessageText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isError ? "#FF8991" : "#42D6A0"));
    }
}

/*
 * Polls the local voice client's ClientQuery interface every 3 seconds for the current identity,
 * shows it, and checks that identity against a remote ranking endpoint, either by button or
 * automatically. RefreshClientAsync fills _identity, which VerifyAsync snapshots and posts; a
 * successful check stores IdentityKey in _verifiedKey, which TryAutoVerify compares against to
 * skip repeat checks, while _lastAutoAttempt spaces automatic retries 30 seconds apart. All of
 * this runs on the UI thread between awaits, so the _pollInProgress and _verifyInProgress flags
 * keep overlapping timer ticks and clicks from running twice. A tray icon keeps the app reachable
 * while the window is hidden.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace Zaldatro.Ts3VerificationHelper;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared for the process lifetime; the 15 second timeout bounds each verification POST, so a
    /// stalled server ends up in the catch block of VerifyAsync.
    /// </summary>
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Ticks on the UI dispatcher, so the handler can set controls directly; ticks keep coming
    /// while a refresh awaits, which is why RefreshClientAsync checks _pollInProgress.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _pollTimer = new()
    {
        Interval = TimeSpan.FromSeconds(3)
    };

    /// <summary>
    /// The one settings instance, which SettingsWindow edits in place, so the next poll uses
    /// changed port or key values without reloading.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Load();
    private System.Windows.Forms.NotifyIcon _trayIcon;
    /// <summary>
    /// Set only by the tray menu's exit item, so the Closing handler lets the window really close
    /// instead of hiding it.
    /// </summary>
    private bool _exiting;
    private ClientIdentity _identity;
    /// <summary>
    /// IdentityKey of the last identity the server confirmed; null means nothing is confirmed for
    /// the current identity.
    /// </summary>
    private string _verifiedKey;
    private bool _verifyInProgress;
    private bool _pollInProgress;
    /// <summary>
    /// MinValue lets the first 30 second check in TryAutoVerify pass at once.
    /// </summary>
    private DateTime _lastAutoAttempt = DateTime.MinValue;

    internal bool StartHidden => _settings.StartInTray;

    public MainWindow()
    {
        InitializeComponent();
        _settings.ApplyAutostart();
        CreateTrayIcon();
        _pollTimer.Tick += async (_, _) => await RefreshClientAsync();
        _pollTimer.Start();
        // Runs one refresh right away instead of waiting for the first 3 second tick; the task is
        // not awaited.
        _ = RefreshClientAsync();
        Closing += (_, e) =>
        {
            // With close-to-tray on, a normal close only hides the window and polling continues
            // until the tray exit item sets _exiting.
            if (_settings.CloseToTray && !_exiting)
            {
                e.Cancel = true;
                Hide();
            }
        };
        Closed += (_, _) =>
        {
            _pollTimer.Stop();
            // Hides and disposes the tray icon once the window is gone.
            if (_trayIcon is not null)
            {
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
            }
        };
    }

    private void CreateTrayIcon()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("PG Hub öffnen", null, (_, _) => ShowFromTray());
        menu.Items.Add("Beenden", null, (_, _) => { _exiting = true; Close(); });
        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Text = "PG Hub",
            Icon = Environment.ProcessPath is { } path ? System.Drawing.Icon.ExtractAssociatedIcon(path) : null,
            ContextMenuStrip = menu,
            Visible = true
        };
        _trayIcon.DoubleClick += (_, _) => ShowFromTray();
    }

    internal void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
    }

    /// <summary>
    /// A key entered in the settings wins over the one stored in clientquery.ini; a blank or
    /// whitespace-only setting falls through to the file.
    /// </summary>
    private string ResolveApiKey()
    {
        if (!string.IsNullOrWhiteSpace(_settings.ApiKey))
        {
            return _settings.ApiKey.Trim();
        }

        return ClientQueryClient.ReadStoredApiKey(_settings.ResolveConfigFile());
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        var settingsWindow = new SettingsWindow(_settings) { Owner = this };
        settingsWindow.ShowDialog();
        // Refreshes whether or not the dialog saved, so a changed port or key takes effect without
        // waiting for a tick.
        _ = RefreshClientAsync();
    }

    private void OpenTeamSpeakButton_Click(object sender, RoutedEventArgs e)
    {
        var clientPath = _settings.ResolveClientExecutable();
        if (clientPath is null)
        {
            SetVerificationStatus("ts3client_win64.exe wurde nicht gefunden. Wähle das TeamSpeak-Verzeichnis unter „Einstellungen“.", true);
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(clientPath)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(clientPath)
            });
            SetVerificationStatus("TeamSpeak wird gestartet …", false);
        }
        catch (Exception exception)
        {
            SetVerificationStatus("TeamSpeak konnte nicht gestartet werden: " + exception.Message, true);
        }
    }

    private async Task RefreshClientAsync()
    {
        // The timer, the startup call and the settings dialog can all start a refresh; one
        // arriving while another awaits returns at once.
        if (_pollInProgress)
        {
            return;
        }

        var apiKey = ResolveApiKey();
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            _identity = null;
            VerifyButton.IsEnabled = false;
            SetConnectionStatus("Schlüssel fehlt", "#E6A84A");
            SetVerificationStatus("Die Datei clientquery.ini wurde nicht gefunden (" + _settings.ResolveConfigFile() + "). Prüfe die Einstellungen.", true);
            return;
        }

        var port = _settings.Port;
        _pollInProgress = true;
        try
        {
            // Task.Run starts the query off the UI thread; the await resumes on the UI thread, so
            // the controls below can be set.
            var identity = await Task.Run(() => ClientQueryClient.ReadCurrentIdentityAsync(apiKey, port));
            // A change of either UUID or server name counts as a new identity. Example: the same
            // UUID reconnected to another server gives a different key, so the verified state is
            // cleared and auto-verify may try again at once.
            var changed = _identity is null || IdentityKey(_identity) != IdentityKey(identity);
            _identity = identity;
            ServerNameText.Text = identity.ServerName;
            NicknameText.Text = identity.Nickname;
            UuidText.Text = identity.Uuid;
            VerifyButton.IsEnabled = true;
            SetConnectionStatus("TS3-Client erkannt", "#42D6A0");
            if (changed)
            {
                _verifiedKey = null;
                _lastAutoAttempt = DateTime.MinValue;
                SetVerificationStatus("ClientQuery ist verbunden. UUID und Server werden automatisch alle 3 Sekunden aktualisiert.", false);
            }
            // Called on every successful poll; TryAutoVerify decides whether anything happens.
            TryAutoVerify();
        }
        catch (Exception exception)
        {
            // Any read failure clears the identity and the verified state, so after reconnecting
            // the identity counts as changed.
            _identity = null;
            _verifiedKey = null;
            ServerNameText.Text = "Noch kein Server erkannt";
            NicknameText.Text = "—";
            UuidText.Text = "Wird nach der Verbindung angezeigt";
            VerifyButton.IsEnabled = false;
            SetConnectionStatus("Nicht verbunden", "#E36B75");
            SetVerificationStatus(exception.Message, true);
        }
        finally
        {
            _pollInProgress = false;
        }
    }

    private async void VerifyButton_Click(object sender, RoutedEventArgs e)
    {
        await VerifyAsync(automatic: false);
    }

    private async Task VerifyAsync(bool automatic)
    {
        // Automatic calls return silently; a manual click while a check is running also returns
        // without a message.
        if (_identity is null || _verifyInProgress)
        {
            if (!automatic && _identity is null)
            {
                SetVerificationStatus("Zuerst muss ein verbundener TS3-Client erkannt werden.", true);
            }
            return;
        }

        if (!Uri.TryCreate("https://ranking-portal.example/ranking/stats/ts3_helper_verify.php", UriKind.Absolute, out var endpoint))
        {
            SetVerificationStatus("Die eingebaute Ranksystem-Adresse ist ungültig.", true);
            return;
        }

        // Snapshot taken before awaiting, because a poll can replace _identity while the request
        // runs; the key stored on success then matches the UUID actually sent.
        var identity = _identity;
        _verifyInProgress = true;
        VerifyButton.IsEnabled = false;
        SetVerificationStatus(automatic ? "Automatische Prüfung beim Ranksystem läuft ..." : "Prüfe UUID und aktive Verbindung beim Ranksystem ...", false);

        try
        {
            using var response = await HttpClient.PostAsJsonAsync(endpoint, new { action = "check", uuid = identity.Uuid });
            var body = await response.Content.ReadAsStringAsync();
            // Stays null when the body is not JSON or is the literal null, for example an HTML
            // error page; that case becomes the message below with the HTTP status.
            VerificationResponse result = null;
            try
            {
                result = JsonSerializer.Deserialize<VerificationResponse>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (JsonException)
            {
                // Wird unten als klare Meldung behandelt.
            }

            if (result is null)
            {
                throw new InvalidOperationException(
                    $"Unter {endpoint} antwortet kein Ranksystem (HTTP {(int)response.StatusCode}). " +
                    "Bitte später erneut versuchen oder den Support kontaktieren.");
            }

            // A well-formed reply still fails on a non-success status or Success false; the
            // server's own Message is shown when present.
            if (!response.IsSuccessStatusCode || !result.Success)
            {
                throw new InvalidOperationException(result.Message ?? $"Ranksystem-Antwort: HTTP {(int)response.StatusCode}.");
            }

            _verifiedKey = IdentityKey(identity);
            SetVerificationStatus((result.Message ?? "Das Ranksystem hat die aktive TeamSpeak-Verbindung bestätigt.") + (automatic ? " (automatisch)" : ""), false, true);

            if (!automatic)
            {
                OpenBrowserContinuation(endpoint, identity.Uuid);
            }
        }
        catch (Exception exception)
        {
            // Also set on manual failures, so a failed click postpones the next automatic attempt
            // by 30 seconds.
            _lastAutoAttempt = DateTime.UtcNow;
            SetVerificationStatus((automatic ? "Automatische Prüfung fehlgeschlagen (nächster Versuch in 30 s, oder per Button): " : "Ranksystem-Prüfung fehlgeschlagen: ") + exception.Message, true);
        }
        finally
        {
            _verifyInProgress = false;
            // Re-enabled only if no failed poll has cleared the identity in the meantime.
            VerifyButton.IsEnabled = _identity is not null;
        }
    }

    private void OpenBrowserContinuation(Uri endpoint, string uuid)
    {
        // The UUID goes into the URL fragment, percent-escaped, so a '+' becomes %2B; browsers
        // keep the fragment local rather than sending it in the request.
        var stats = new UriBuilder(endpoint) { Fragment = "uuid=" + Uri.EscapeDataString(uuid) };
        try
        {
            Process.Start(new ProcessStartInfo(stats.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            SetVerificationStatus("Das Ranksystem hat die UUID bestätigt. Der Browser konnte nicht automatisch geöffnet werden: " + exception.Message, false, true);
        }
    }

    /// <summary>
    /// The '|' separator keeps UUID and server name apart within the key.
    /// </summary>
    private static string IdentityKey(ClientIdentity identity) => $"{identity.Uuid}|{identity.ServerName}";

    private void TryAutoVerify()
    {
        // Skips when auto-verify is off, no client is known, a check is running, this identity is
        // already confirmed, or the last attempt was under 30 seconds ago. Example: an attempt
        // fails at t=0, the polls at 3 to 27 s return here, and the poll at 30 s tries again.
        if (!_settings.AutoVerify || _identity is null || _verifyInProgress || _verifiedKey == IdentityKey(_identity) || DateTime.UtcNow - _lastAutoAttempt < TimeSpan.FromSeconds(30))
        {
            return;
        }

        // Stamped before starting, so attempts stay 30 seconds apart even when each one ends
        // quickly.
        _lastAutoAttempt = DateTime.UtcNow;
        _ = VerifyAsync(automatic: true);
    }

    private void SetConnectionStatus(string message, string color)
    {
        ConnectionStatusText.Text = message;
        StatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    }

    private void SetVerificationStatus(string message, bool isError, bool isSuccess = false)
    {
        VerificationStatusText.Text = message;
        // Error takes precedence over success when both flags are set.
        VerificationStatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isError ? "#FF8991" : isSuccess ? "#42D6A0" : "#9AA8C2"));
        VerificationDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isError ? "#E36B75" : isSuccess ? "#42D6A0" : "#76839B"));
    }

    private sealed class VerificationResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}

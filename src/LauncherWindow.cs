using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace PrivaNia;

/// <summary>The launcher: licence key, Play (activate, install, start) and the optional RP2350 set-up.</summary>
sealed class LauncherWindow : Form {
    private readonly ReleaseInstaller installer;
    private readonly string locale;
    private readonly TextBox key = new() { BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(32, 23, 33), ForeColor = Color.White };
    private readonly Label state = new() { AutoSize = false, ForeColor = Color.FromArgb(176, 165, 182) };
    private readonly PremiumButton play;
    private readonly CancellationTokenSource lifetime = new();

    public LauncherWindow(ReleaseInstaller releases, string language) {
        installer = releases;
        locale = language;
        Text = "ElveVio";
        ClientSize = new Size(520, 330);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(20, 14, 21);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10);
        Controls.Add(new Label { Text = "ElveVio", Bounds = new Rectangle(30, 24, 460, 48), Font = new Font("Segoe UI", 21, FontStyle.Bold) });
        Controls.Add(new Label { Text = T("Clé de licence", "Licence key", "Clave de licencia", "Лицензионный ключ"), Bounds = new Rectangle(30, 86, 460, 24), ForeColor = Color.FromArgb(176, 165, 182) });
        key.Bounds = new Rectangle(30, 114, 460, 28);
        Controls.Add(key);
        state.Bounds = new Rectangle(30, 158, 460, 80);
        Controls.Add(state);
        var board = new PremiumButton { Text = T("Installer la carte RP2350", "Set up RP2350 board", "Configurar placa RP2350", "Настроить плату RP2350"), Quiet = true, BackColor = BackColor, Bounds = new Rectangle(30, 260, 220, 42), Font = Font };
        board.Click += (_, _) => { using var setup = new RpSetupWindow(locale); setup.ShowDialog(this); };
        Controls.Add(board);
        play = new PremiumButton { Text = T("Jouer", "Play", "Jugar", "Играть"), Primary = true, BackColor = BackColor, Bounds = new Rectangle(325, 260, 165, 42), Font = Font };
        play.Click += async (_, _) => await Play();
        Controls.Add(play);
        AcceptButton = play;
        FormClosed += (_, _) => lifetime.Cancel();
    }

    private string T(string fr, string en, string es, string ru) => locale switch { "en" => en, "es" => es, "ru" => ru, _ => fr };
    private void SetState(string text, bool error = false) { state.Text = text; state.ForeColor = error ? Color.FromArgb(255, 70, 96) : Color.FromArgb(176, 165, 182); }

    /// <summary>Asks the service for a release, installs it when one is offered, then starts the installed entrypoint.</summary>
    private async Task Play() {
        play.Enabled = false;
        SetState(T("Vérification de la licence…", "Checking licence…", "Comprobando la licencia…", "Проверка лицензии…"));
        try {
            string licence = key.Text.Trim();
            var current = installer.ReadCurrent();
            var release = await installer.Latest(licence, current?.Manifest.Version ?? "", lifetime.Token);
            var progress = new Progress<int>(percent => SetState(T($"Téléchargement… {percent} %", $"Downloading… {percent}%", $"Descargando… {percent} %", $"Загрузка… {percent}%")));
            var installed = release is not null ? await installer.Install(release, licence, progress, lifetime.Token) : current;
            if (installed is null) { SetState(T("Aucune version disponible.", "No version available.", "No hay ninguna versión disponible.", "Нет доступной версии."), true); return; }
            Process.Start(new ProcessStartInfo(Path.Combine(installed.Directory, installed.Manifest.Entrypoint)) { WorkingDirectory = installed.Directory, UseShellExecute = false });
            Close();
        } catch (InvalidOperationException ex) {
            SetState(ex.Message, true);
        } catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException) {
            if (!IsDisposed) SetState(T("Service injoignable.", "Service unreachable.", "Servicio inaccesible.", "Сервис недоступен."), true);
        } finally { if (!IsDisposed) play.Enabled = true; }
    }
}

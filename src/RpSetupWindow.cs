/*
 * Guides the user through putting an RP2350 board into BOOT mode, then polls every 900 ms. Each
 * poll first checks whether the flashed mouse runtime is already present, and otherwise copies the
 * embedded firmware to the single BOOT drive it finds. The flags scanning, copying, attempted and
 * done order the async Check calls: overlapping ticks return early, closing is blocked during a
 * copy, and only one copy runs per attempt until Retry clears attempted. Closing the window
 * cancels the lifetime token, which ends any pending delay or write, and disposes the timer.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PrivaNia;

/// <summary>Optional set-up that installs the mouse firmware onto a board in BOOT mode.</summary>
sealed class RpSetupWindow : Form {
    private readonly string locale;
    private readonly PremiumButton later;
    private readonly PremiumButton retry;
    private readonly Label state = new() { AutoSize = false, ForeColor = Color.FromArgb(176, 165, 182) };
    private readonly System.Windows.Forms.Timer poll = new() { Interval = 900 };
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Tick handlers are async, so the next tick can fire while Check is still awaiting; scanning
    /// turns that call into a no-op. attempted stops a board that did not reboot from being flashed
    /// a second time. done stops every later check once the runtime is seen.
    /// </summary>
    private bool scanning, copying, attempted, done;
    /// <summary>
    /// Environment.TickCount64 value taken when a copy completes. Zero means no copy has succeeded,
    /// so the 25-second reconnect hint stays hidden.
    /// </summary>
    private long copiedAt;

    public RpSetupWindow(string language, bool preview = false) {
        locale = language;
        Text = "ElveVio · RP2350A";
        ClientSize = new Size(520, 470);
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(20, 14, 21);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10);
        DoubleBuffered = true;
        Controls.Add(new Label { Text = T("Connectez votre RP2350A", "Connect your RP2350A", "Conecta tu RP2350A", "Подключите RP2350A"), Bounds = new Rectangle(30, 28, 460, 48), Font = new Font("Segoe UI", 21, FontStyle.Bold) });
        Controls.Add(new Label { Text = T("Gardez une souris directement branchée au PC pendant l’installation.", "Keep a mouse connected directly to the PC during setup.", "Mantén un ratón conectado directamente al PC durante la instalación.", "Во время установки оставьте мышь подключённой к ПК."), Bounds = new Rectangle(30, 89, 460, 50), ForeColor = Color.FromArgb(255, 133, 149) });
        Controls.Add(new Label { Text = T("1   Débranchez l’USB-C de la carte et retirez son dongle.\n\n2   Maintenez BOOT, puis rebranchez l’USB-C au PC.\n\n3   Quand le lecteur RP2350 apparaît, relâchez BOOT.", "1   Unplug the board’s USB-C and remove its dongle.\n\n2   Hold BOOT, then reconnect USB-C to the PC.\n\n3   Release BOOT when the RP2350 drive appears.", "1   Desconecta USB-C de la placa y retira su receptor.\n\n2   Mantén BOOT y reconecta USB-C al PC.\n\n3   Suelta BOOT cuando aparezca la unidad RP2350.", "1   Отключите USB-C платы и извлеките приёмник.\n\n2   Удерживая BOOT, подключите USB-C к ПК.\n\n3   Отпустите BOOT при появлении диска RP2350."), Bounds = new Rectangle(30, 151, 460, 140) });
        state.Bounds = new Rectangle(30, 307, 460, 80);
        Controls.Add(state);
        later = new PremiumButton { Text = T("Plus tard", "Later", "Más tarde", "Позже"), Quiet = true, BackColor = BackColor, Bounds = new Rectangle(30, 405, 150, 42), Font = Font };
        later.Click += (_, _) => Close();
        Controls.Add(later);
        retry = new PremiumButton { Text = T("Réessayer", "Retry", "Reintentar", "Повторить"), Primary = true, BackColor = BackColor, Bounds = new Rectangle(325, 405, 165, 42), Font = Font, Visible = false };
        // Retry only clears attempted and hides itself. The next timer tick then scans for a BOOT
        // drive again.
        retry.Click += (_, _) => { attempted = false; retry.Visible = false; };
        Controls.Add(retry);
        SetState(T("Détection automatique… Le firmware sera copié sans glisser-déposer.", "Detecting automatically… The firmware will be copied for you.", "Detección automática… El firmware se copiará por ti.", "Автоопределение… Прошивка будет скопирована автоматически."));
        // In preview mode neither the timer nor Check is wired up, so the window shows only the
        // static instructions.
        if (!preview) {
            Shown += async (_, _) => { poll.Start(); await Check(); };
            poll.Tick += async (_, _) => await Check();
        }
        // Closing is refused while a copy runs, which also covers Alt+F4 and Escape, since the
        // Later button is disabled then.
        FormClosing += (_, e) => { if (copying) e.Cancel = true; };
        // Cancelling lifetime aborts the 1.4-second success delay or an in-flight write. The
        // resulting OperationCanceledException is swallowed inside Check.
        FormClosed += (_, _) => { lifetime.Cancel(); poll.Dispose(); lifetime.Dispose(); };
    }

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        int round = 2;
        // Attribute 33 with value 2 requests rounded window corners from DWM. The return code is
        // ignored, so systems without this attribute keep square corners.
        DwmSetWindowAttribute(Handle, 33, ref round, sizeof(int));
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = Shapes.Round(new RectangleF(.5f, .5f, Width - 2, Height - 2), 20);
        using var pen = new Pen(Color.FromArgb(68, 49, 65));
        e.Graphics.DrawPath(pen, path);
    }
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
        if (keyData == Keys.Escape && !copying) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint h, int attribute, ref int value, int size);
    /// <summary>
    /// Any locale other than en, es or ru falls back to French; for example, "de" returns the fr
    /// text.
    /// </summary>
    private string T(string fr, string en, string es, string ru) => locale switch { "en" => en, "es" => es, "ru" => ru, _ => fr };
    private void SetState(string text, bool error = false) { state.Text = text; state.ForeColor = error ? Color.FromArgb(255, 70, 96) : Color.FromArgb(176, 165, 182); }

    /// <summary>Closes once the running board is detected; otherwise copies the firmware to a single BOOT drive, once per attempt.</summary>
    private async Task Check() {
        // Returning here keeps a tick from running while a scan or copy is active, after success,
        // or after the form is gone.
        if (scanning || copying || done || IsDisposed) return;
        scanning = true;
        try {
            // SetupAPI enumeration runs on the thread pool to keep the UI responsive. IsDisposed
            // is rechecked after each await because the window may have closed in the meantime.
            bool connected = await Task.Run(RpBoard.Connected);
            if (IsDisposed) return;
            if (connected) {
                done = true; poll.Stop();
                SetState(T("RP connecté. Rebranchez votre souris ou son dongle dans l’USB-A de la carte.", "RP connected. Plug your mouse or dongle back into the board’s USB-A.", "RP conectado. Conecta tu ratón o receptor al USB-A de la placa.", "RP подключён. Подключите мышь или приёмник к USB-A платы."));
                await Task.Delay(1400, lifetime.Token);
                if (!IsDisposed) { DialogResult = DialogResult.OK; Close(); }
                return;
            }
            // After an attempt, no drive is scanned again, and only the connection check above can
            // end the wait. For a copy finished at tick 100000, the hint appears on the first poll
            // after tick 125000.
            if (attempted) {
                if (copiedAt > 0 && Environment.TickCount64 - copiedAt > 25000)
                    SetState(T("La carte n’est pas encore reconnectée. Débranchez puis rebranchez l’USB-C sans BOOT. Aucun second flash ne sera lancé.", "The board has not reconnected yet. Unplug and reconnect USB-C without BOOT. It will not be flashed a second time.", "La placa aún no se ha reconectado. Reconecta USB-C sin BOOT. No se volverá a flashear.", "Плата ещё не подключилась. Подключите USB-C снова без BOOT. Повторная прошивка не запустится."));
                return;
            }
            string[] boards = await Task.Run(RpBoard.BootDrives);
            if (IsDisposed) return;
            // With several BOOT drives, none is chosen, so no firmware is written to the wrong
            // board.
            if (boards.Length > 1) { SetState(T("Plusieurs cartes RP2350 sont en BOOT. Ne laissez branchée que la carte à installer.", "Multiple RP2350 BOOT drives found. Leave only the board you want to install connected.", "Hay varias placas RP2350 en BOOT. Deja conectada solo una.", "Найдено несколько плат в BOOT. Оставьте подключённой только одну."), true); return; }
            // No BOOT drive yet: the current status stays and the next tick tries again.
            if (boards.Length != 1) return;

            // attempted is set before copying, so even a failed copy blocks automatic retries
            // until the user presses Retry.
            copying = true; attempted = true; later.Enabled = false;
            SetState(T("Installation du firmware souris v12… Ne débranchez pas la carte.", "Installing mouse firmware v12… Do not unplug the board.", "Instalando firmware de ratón v12… No desconectes la placa.", "Установка прошивки мыши v12… Не отключайте плату."));
            try {
                // Firmware() rejects a resource of the wrong length or hash with
                // InvalidOperationException, which the catch below reports like a copy failure.
                byte[] bytes = RpBoard.Firmware();
                await RpBoard.CopyFirmware(boards[0], bytes, lifetime.Token);
                copiedAt = Environment.TickCount64;
                SetState(T("Firmware envoyé. Attente du redémarrage… Le lecteur qui disparaît est normal.", "Firmware sent. Waiting for restart… The drive disappearing is normal.", "Firmware enviado. Esperando reinicio… Es normal que desaparezca la unidad.", "Прошивка отправлена. Ожидание перезапуска… Исчезновение диска нормально."));
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) {
                // Copy failures only show Retry. Errors of other types reach the outer catch,
                // which reports detection as unavailable.
                SetState(T("Copie interrompue. Remettez la carte en BOOT puis réessayez.", "Copy interrupted. Put the board in BOOT again, then retry.", "Copia interrumpida. Pon la placa en BOOT y reintenta.", "Копирование прервано. Переведите плату в BOOT и повторите."), true);
                retry.Visible = true;
            } finally { copying = false; if (!IsDisposed) later.Enabled = true; }
        } catch (OperationCanceledException) { }
        catch { if (!IsDisposed) SetState(T("Détection indisponible. Vérifiez le câble USB-C et le lecteur RP2350.", "Detection unavailable. Check the USB-C cable and RP2350 drive.", "Detección no disponible. Revisa el cable y la unidad RP2350.", "Определение недоступно. Проверьте USB-C и диск RP2350."), true); }
        finally { scanning = false; }
    }
}

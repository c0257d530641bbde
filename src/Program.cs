using System.Diagnostics;
using System.Windows.Forms;

namespace PrivaNia;

static class Program {
    [STAThread]
    static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        string data = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string locale = new SessionStore(Path.Combine(data, "ElveVio", "session.dat")).Load()?.Locale ?? "fr";
        // The service address is a setting: ELVEVIO_SERVICE, else the public service.
        string service = Environment.GetEnvironmentVariable("ELVEVIO_SERVICE") is { Length: > 0 } value ? value : "https://service.example/";
        using var http = new HttpClient { BaseAddress = new Uri(service) };
        var installer = new ReleaseInstaller(http, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElveVio"));
        Application.Run(new LauncherWindow(installer, locale));
    }
}

/// <summary>net48 has no Environment.TickCount64: milliseconds from Stopwatch.</summary>
static class EnvironmentTicks {
    extension(Environment) {
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
    }
}

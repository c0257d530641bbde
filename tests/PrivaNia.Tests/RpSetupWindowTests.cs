using System.Windows.Forms;
using PrivaNia;

namespace PrivaNia.Tests;

public sealed class RpSetupWindowTests {
    [Fact]
    public void SetupClosesOnceTheRunningMouseIsPresent() {
        string devices = Path.GetTempFileName();
        File.WriteAllText(devices, "USB\\VID_CAFE&PID_4005&REV_0100\n");
        Environment.SetEnvironmentVariable("SETUPAPI_DEVICES", devices);
        var result = DialogResult.None;
        var thread = new Thread(() => {
            using var window = new RpSetupWindow("en");
            // A broken job fails here instead of hanging: the guard closes the window, which gives Cancel.
            using var guard = new System.Windows.Forms.Timer { Interval = 15000 };
            guard.Tick += (_, _) => window.Close();
            window.Shown += (_, _) => guard.Start();
            result = window.ShowDialog();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        File.Delete(devices);
        Assert.Equal(DialogResult.OK, result);
    }
}

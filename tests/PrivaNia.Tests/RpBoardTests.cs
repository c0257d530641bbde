using PrivaNia;

namespace PrivaNia.Tests;

public sealed class RpBoardTests {
    [Fact]
    public void BootInfoAndRuntimeIdentityAreRecognised() {
        const string info = "UF2 Bootloader v1.0\nModel: Raspberry Pi RP2350\nBoard-ID: RP2350\n";
        Assert.True(RpBoard.IsBootInfo("rp2350", info));
        Assert.False(RpBoard.IsBootInfo("RPI-RP2", info));
        Assert.False(RpBoard.IsBootInfo("RP2350", "UF2 Bootloader v1.0\nBoard-ID: RP2040\n"));
        Assert.False(RpBoard.IsBootInfo("RP2350", info + new string(' ', 4096)));
        Assert.True(RpBoard.RuntimeIdentity(@"USB\VID_CAFE&PID_4005&REV_0100"));
        Assert.True(RpBoard.RuntimeIdentity(@"HID\VID_cafe&PID_4006"));
        Assert.False(RpBoard.RuntimeIdentity(@"USB\VID_CAFE&PID_4007&REV_0100"));
        Assert.False(RpBoard.RuntimeIdentity(@"USB\VID_CAFE&PID_40050"));
    }

    [Fact]
    public void EmbeddedFirmwareIsTheExpectedImage() {
        Assert.Equal(137728, RpBoard.Firmware().Length);
    }

    [Fact]
    public async Task CopyRefusesOtherBytesAndAFolderThatIsNotABootDrive() {
        string folder = Path.Combine(Path.GetTempPath(), "privania-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try {
            var other = await Assert.ThrowsAsync<InvalidOperationException>(() => RpBoard.CopyFirmware(folder, new byte[137728], default));
            Assert.Equal("Invalid firmware", other.Message);
            var drive = await Assert.ThrowsAsync<InvalidOperationException>(() => RpBoard.CopyFirmware(folder, RpBoard.Firmware(), default));
            Assert.Equal("Board no longer in BOOT", drive.Message);
            Assert.Empty(Directory.GetFiles(folder));
        } finally { Directory.Delete(folder, true); }
    }
}

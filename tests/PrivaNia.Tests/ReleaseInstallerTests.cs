using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PrivaNia;

namespace PrivaNia.Tests;

/// <summary>The service's answers, written by each test; every request is kept with its body.</summary>
sealed class Service(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler {
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = new();
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) {
        Requests.Add((request, request.Content is null ? "" : await request.Content.ReadAsStringAsync()));
        return answer(request);
    }
}

sealed class Reports : IProgress<int> {
    public List<int> Seen { get; } = new();
    public void Report(int value) => Seen.Add(value);
}

public sealed class ReleaseInstallerTests : IDisposable {
    static readonly string Device = new('d', 64);
    static readonly byte[] Exe = Encoding.ASCII.GetBytes("MZ game build one");
    readonly string root = Path.Combine(Path.GetTempPath(), "privania-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    static string Sha(byte[] bytes) { using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    static Release Manifest(string version, byte[] exe) => new(version, "ElveVio.exe", [new ReleaseFile("ElveVio.exe", exe.Length, Sha(exe))]);
    static HttpResponseMessage Answer(HttpStatusCode status, string body = "") => new(status) { Content = new StringContent(body) };
    static HttpResponseMessage Bytes(byte[] body) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };
    ReleaseInstaller Installer(Service service, string? device = null) =>
        new(new HttpClient(service) { BaseAddress = new Uri("http://service.test/") }, root, device ?? Device);

    [Fact]
    public async Task LatestOffersTheReleaseWithDeviceKeyAndVersion() {
        var service = new Service(_ => Answer(HttpStatusCode.OK, JsonSerializer.Serialize(Manifest("v2", Exe))));
        var release = await Installer(service).Latest("KEY-42", "v1", default);
        Assert.Equal("v2", release!.Version);
        var (request, body) = Assert.Single(service.Requests);
        Assert.Equal("/api/launcher/activate", request.RequestUri!.AbsolutePath);
        Assert.Equal(Device, request.Headers.GetValues("X-Kay-Device").Single());
        Assert.Contains("\"key\":\"KEY-42\"", body);
        Assert.Contains("\"currentVersion\":\"v1\"", body);
    }

    [Fact]
    public async Task LatestGivesNullWhenNothingIsOffered() {
        Assert.Null(await Installer(new Service(_ => Answer(HttpStatusCode.NoContent))).Latest("KEY", "v1", default));
    }

    [Theory]
    [InlineData(401, "", "Clé invalide, expirée ou révoquée.")]
    [InlineData(403, "{\"error\":\"DEVICE_MISMATCH\"}", "Cette clé est déjà liée à un autre PC. Contacte le propriétaire pour changer d’appareil.")]
    [InlineData(403, "{\"error\":\"DEVICE_RESET\"}", "L’appareil a été réinitialisé. Saisis à nouveau ta clé pour l’activer.")]
    [InlineData(426, "", "Télécharge le dernier lanceur depuis launcher-downloads.example.")]
    public async Task LatestTurnsRefusalsIntoLicenceErrors(int status, string body, string message) {
        var error = await Assert.ThrowsAsync<LicenseRejectedException>(() => Installer(new Service(_ => Answer((HttpStatusCode)status, body))).Latest("KEY", "", default));
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public async Task LatestRefusesAFailedServiceAnOversizedBodyAndABadDevice() {
        var failed = await Assert.ThrowsAsync<InvalidOperationException>(() => Installer(new Service(_ => Answer(HttpStatusCode.InternalServerError))).Latest("KEY", "", default));
        Assert.Equal("Les mises à jour sont indisponibles. Réessayez.", failed.Message);
        var large = await Assert.ThrowsAsync<InvalidOperationException>(() => Installer(new Service(_ => Bytes(new byte[131073]))).Latest("KEY", "", default));
        Assert.Equal("Manifest trop volumineux.", large.Message);
        var service = new Service(_ => Answer(HttpStatusCode.NoContent));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Installer(service, new string('d', 63)).Latest("KEY", "", default));
        Assert.Empty(service.Requests);
    }

    [Fact]
    public void PolicyRefusesBadManifests() {
        Release[] refused = [
            new Release("1.2", "ElveVio.exe", Manifest("x", Exe).Files),
            new Release("v1", "Other.exe", Manifest("x", Exe).Files),
            new Release("v1", "ElveVio.exe", [.. Manifest("x", Exe).Files, new ReleaseFile("payload.dll", 1, Sha(Exe))]),
            new Release("v1", "ElveVio.exe", [.. Manifest("x", Exe).Files, new ReleaseFile("elvevio.EXE", Exe.Length, Sha(Exe))]),
            new Release("v1", "ElveVio.exe", [new ReleaseFile("ElveVio.exe", 0, Sha(Exe))]),
            new Release("v1", "ElveVio.exe", [new ReleaseFile("ElveVio.exe", Exe.Length, "not-a-hash")]),
        ];
        foreach (var manifest in refused) Assert.Throws<InvalidOperationException>(() => ReleaseManifestPolicy.Validate(manifest));
        ReleaseManifestPolicy.Validate(Manifest("v1", Exe));
    }

    [Fact]
    public async Task FreshInstallPutsFilesAndPointerInPlace() {
        var reports = new Reports();
        var installer = Installer(new Service(_ => Bytes(Exe)));
        var installed = await installer.Install(Manifest("v1", Exe), "KEY", reports, default);
        Assert.Equal(Exe, File.ReadAllBytes(Path.Combine(installed.Directory, "ElveVio.exe")));
        Assert.Equal(installed.Directory, installer.ReadCurrent()!.Directory);
        Assert.Equal(100, reports.Seen.Last());
    }

    [Fact]
    public async Task UpgradeCopiesUnchangedFilesAndCarriesSettings() {
        var service = new Service(_ => Bytes(Exe));
        var installer = Installer(service);
        var first = await installer.Install(Manifest("v1", Exe), "KEY", null, default);
        File.WriteAllText(Path.Combine(first.Directory, "config.ini"), "sensitivity=3");
        Directory.CreateDirectory(Path.Combine(first.Directory, "profiles"));
        File.WriteAllText(Path.Combine(first.Directory, "profiles", "main.json"), "{}");
        var second = await installer.Install(Manifest("v2", Exe), "KEY", null, default);
        Assert.Single(service.Requests);
        Assert.NotEqual(first.Directory, second.Directory);
        Assert.Equal("sensitivity=3", File.ReadAllText(Path.Combine(second.Directory, "config.ini")));
        Assert.True(File.Exists(Path.Combine(second.Directory, "profiles", "main.json")));
    }

    [Fact]
    public async Task FailedDownloadLeavesThePointerAsItWas() {
        var body = Exe;
        var installer = Installer(new Service(_ => Bytes(body)));
        await installer.Install(Manifest("v1", Exe), "KEY", null, default);
        string pointer = File.ReadAllText(Path.Combine(root, "current.json"));
        var next = Encoding.ASCII.GetBytes("MZ game build two");
        body = Encoding.ASCII.GetBytes("MZ game build 2!!");
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => installer.Install(Manifest("v2", next), "KEY", null, default));
        Assert.Equal("Vérification des fichiers échouée.", wrong.Message);
        body = next.Take(5).ToArray();
        await Assert.ThrowsAsync<InvalidOperationException>(() => installer.Install(Manifest("v2", next), "KEY", null, default));
        Assert.Equal(pointer, File.ReadAllText(Path.Combine(root, "current.json")));
    }

    [Fact]
    public async Task SameIntactVersionComesBackWithoutARequest() {
        var service = new Service(_ => Bytes(Exe));
        var installer = Installer(service);
        var first = await installer.Install(Manifest("v1", Exe), "KEY", null, default);
        var again = await installer.Install(Manifest("v1", Exe), "KEY", null, default);
        Assert.Equal(first.Directory, again.Directory);
        Assert.Single(service.Requests);
    }

    [Fact]
    public void PointerOutsideTheInstallRootIsIgnored() {
        string outside = Path.Combine(root + "-outside", "v1");
        Directory.CreateDirectory(outside);
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "current.json"), JsonSerializer.Serialize(new InstalledRelease(Manifest("v1", Exe), outside), new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        try { Assert.Null(Installer(new Service(_ => Bytes(Exe))).ReadCurrent()); }
        finally { Directory.Delete(root + "-outside", true); }
    }
}

using PrivaNia;

namespace PrivaNia.Tests;

public sealed class SessionStoreTests : IDisposable {
    readonly string file = Path.Combine(Path.GetTempPath(), "privania-" + Guid.NewGuid().ToString("N"), "session.dat");

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(file)!, true);

    static RememberedSession Session(TimeSpan left) => new(new string('a', 64), DateTimeOffset.UtcNow.Add(left).ToUnixTimeMilliseconds(), "player@example.com", "en");

    [Fact]
    public void SavedSessionLoadsBackUntilForgotten() {
        var store = new SessionStore(file);
        var session = Session(TimeSpan.FromDays(2));
        store.Save(session);
        Assert.Equal(session, store.Load());
        store.Forget();
        Assert.Null(store.Load());
    }

    [Fact]
    public void ExpiredOrTamperedSessionsAreRefused() {
        var store = new SessionStore(file);
        Assert.Throws<InvalidOperationException>(() => store.Save(Session(TimeSpan.FromMinutes(-1))));
        store.Save(Session(TimeSpan.FromDays(2)));
        var bytes = File.ReadAllBytes(file);
        bytes[bytes.Length / 2] ^= 0x5A;
        File.WriteAllBytes(file, bytes);
        Assert.Null(store.Load());
    }
}

/*
 * Runs License against a local stub licence server on a free loopback port, with an in-memory
 * secret store, and counts the requests the stub receives to show when License reaches the server
 * and when it does not. Each test builds its own License, so enforcement and the stored values are
 * chosen per test.
 */
using System.Net;
using System.Net.Sockets;
using GlanceSwitch.Core.Licensing;
using GlanceSwitch.Stubs;

namespace GlanceSwitchCore.Tests;

public sealed class LicenseTests : IDisposable
{
    /// <summary>
    /// Items is public so tests can check that the store is empty, and a missing name reads as
    /// null, which License treats as no licence.
    /// </summary>
    private sealed class Store : ISecretStore
    {
        public readonly Dictionary<string, string> Items = new();
        public string? Get(string name) => Items.GetValueOrDefault(name);
        public void Set(string name, string value) => Items[name] = value;
        public void Delete(string name) => Items.Remove(name);
    }

    private readonly LicenseServer _server;
    private readonly HttpClient _http;
    private readonly Store _store = new();

    public LicenseTests()
    {
        // Port 0 lets the system pick a free port, and the listener is stopped so the stub can
        // bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = new LicenseServer(port);
        // Ask prefers this BaseAddress over ServerUrl, so every request goes to the stub.
        _http = new HttpClient { BaseAddress = _server.Address };
    }

    public void Dispose()
    {
        _http.Dispose();
        _server.Dispose();
    }

    private void Stored()
    {
        // These are the names License reads, so it sees a stored key, instance and email.
        _store.Set("licenseKey", "ABCD-EFGH-IJKL-9F2C");
        _store.Set("instanceID", "lki_1");
        _store.Set("email", "you@example.com");
    }

    [Fact]
    public async Task Activation_is_refused_by_the_server_and_stores_nothing()
    {
        var license = new License(_store, _http, enforce: true, product: "PC");
        Assert.Equal("This licence key is not valid.", await license.ActivateAsync("ABCD-EFGH-IJKL-9F2C"));
        Assert.Empty(_store.Items);
        Assert.Equal(LicenseStatus.Unlicensed, license.Status);
        Assert.Equal(1, _server.Requests);

        // An empty key is refused before any request.
        Assert.NotNull(await license.ActivateAsync("  "));
        Assert.Equal(1, _server.Requests);
    }

    [Fact]
    public async Task A_stored_licence_counts_only_once_the_server_validates_it()
    {
        Stored();
        var license = new License(_store, _http, enforce: true, product: "PC");
        Assert.Equal(LicenseStatus.Unlicensed, license.Status);
        await license.ValidateAsync();
        // The stub does not accept this stored licence, so one request leaves it Unlicensed.
        Assert.Equal(LicenseStatus.Unlicensed, license.Status);
        Assert.Equal(1, _server.Requests);

        // Not enforced, the stored licence is reported as it is, with no request.
        var shown = new License(_store, _http, enforce: false, product: "PC");
        await shown.ValidateAsync();
        Assert.Equal(LicenseStatus.Licensed, shown.Status);
        Assert.Equal("you@example.com", shown.Email);
        Assert.Equal(1, _server.Requests);

        // Deactivating tells the server and forgets the licence here.
        await shown.DeactivateAsync();
        Assert.Empty(_store.Items);
        Assert.Equal(LicenseStatus.Unlicensed, shown.Status);
        // Key and instance were stored, so deactivation made this second request before deleting
        // all three items.
        Assert.Equal(2, _server.Requests);
    }

    [Fact]
    public async Task An_unreachable_server_leaves_the_licence_unlicensed()
    {
        Stored();
        // With the stub gone the request fails and Ask returns null, which validation reads as a
        // refusal and activation reports as unreachable.
        _server.Dispose();
        var license = new License(_store, _http, enforce: true, product: "PC");
        await license.ValidateAsync();
        Assert.Equal(LicenseStatus.Unlicensed, license.Status);
        Assert.StartsWith("Couldn't reach", await license.ActivateAsync("NEW-KEY"));
        Assert.Equal("ABCD-EFGH-IJKL-9F2C", _store.Get("licenseKey"));
    }
}

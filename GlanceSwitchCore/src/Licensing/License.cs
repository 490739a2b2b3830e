using System.ComponentModel;
using System.Net.Http.Json;

namespace GlanceSwitch.Core.Licensing;

/// <summary>What the app sends the licence server.</summary>
public sealed record LicenseRequest(string Key, string Product, string? InstanceId, string? InstanceName);

/// <summary>The licence server's answer to every request: whether it accepted, why not, and for
/// an activation the instance it made, the buyer's email and the product the key is for.</summary>
public sealed record LicenseAnswer(bool Ok, string? Error, string? InstanceId, string? Email, string? Product);

/// <summary>
/// The licence: a key activated with the licence server for this product, kept in the secret
/// store with its instance and email. Enforced, a stored licence counts only once the server has
/// validated it; not enforced (the screenshots), it reports what the store holds and asks nothing.
/// </summary>
public sealed class License : INotifyPropertyChanged
{
    /// <summary>The real licence service; a BaseAddress on the HttpClient takes its place.</summary>
    public const string ServerUrl = "https://licensing.glanceswitch.example/";

    private const string KeyName = "licenseKey", InstanceName = "instanceID", EmailName = "email";

    private readonly ISecretStore _store;
    private readonly HttpClient _http;
    private readonly bool _enforce;
    private readonly string _product;

    public event PropertyChangedEventHandler? PropertyChanged;

    public License(ISecretStore store, HttpClient http, bool enforce, string product)
    {
        _store = store;
        _http = http;
        _enforce = enforce;
        _product = product;
        if (!enforce && Key is not null && InstanceId is not null) Status = LicenseStatus.Licensed;
    }

    public LicenseStatus Status { get; private set; }
    public string? Key => _store.Get(KeyName);
    public string? InstanceId => _store.Get(InstanceName);
    public string? Email => _store.Get(EmailName);

    /// <summary>Asks the server whether the stored licence still holds. Anything but a yes leaves it Unlicensed.</summary>
    public async Task ValidateAsync()
    {
        if (!_enforce) return;
        var answer = Key is { } key && InstanceId is { } instance
            ? await Ask("v1/licenses/validate", new LicenseRequest(key, _product, instance, null))
            : null;
        SetStatus(answer?.Ok == true ? LicenseStatus.Licensed : LicenseStatus.Unlicensed);
    }

    /// <summary>Activates a key on this PC. Returns null when the server accepted it for this
    /// product, else the reason it was refused; nothing is stored unless it was accepted.</summary>
    public async Task<string?> ActivateAsync(string key)
    {
        key = key.Trim();
        if (key.Length == 0) return "Enter your licence key.";
        var answer = await Ask("v1/licenses/activate", new LicenseRequest(key, _product, null, Environment.MachineName));
        if (answer is null) return "Couldn't reach the licence server. Check your internet connection.";
        if (!answer.Ok || answer.InstanceId is null) return answer.Error ?? "The licence server refused this key.";
        if (answer.Product != _product) return "This key is for another product.";
        _store.Set(KeyName, key);
        _store.Set(InstanceName, answer.InstanceId);
        _store.Set(EmailName, answer.Email ?? "");
        SetStatus(LicenseStatus.Licensed);
        return null;
    }

    /// <summary>Tells the server this PC no longer uses the key, and forgets it here.</summary>
    public async Task DeactivateAsync()
    {
        if (Key is { } key && InstanceId is { } instance)
            await Ask("v1/licenses/deactivate", new LicenseRequest(key, _product, instance, null));
        _store.Delete(KeyName);
        _store.Delete(InstanceName);
        _store.Delete(EmailName);
        SetStatus(LicenseStatus.Unlicensed);
    }

    /// <summary>One request; null when the server could not be reached or did not answer in kind.</summary>
    private async Task<LicenseAnswer?> Ask(string path, LicenseRequest request)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(new Uri(_http.BaseAddress ?? new Uri(ServerUrl), path), request);
            return await response.Content.ReadFromJsonAsync<LicenseAnswer>();
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or NotSupportedException)
        {
            return null;
        }
    }

    private void SetStatus(LicenseStatus status)
    {
        Status = status;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
    }
}

namespace GlanceSwitch.Core.Licensing;

/// <summary>
/// Where the license key lives.
/// </summary>
public interface ISecretStore
{
    /// <summary>
    /// May return null, so callers must handle a name with nothing stored.
    /// </summary>
    string? Get(string name);
    void Set(string name, string value);
    void Delete(string name);
}

/// <summary>
/// Only two states, so there is no middle ground such as a trial.
/// </summary>
public enum LicenseStatus
{
    Unlicensed,
    Licensed,
}

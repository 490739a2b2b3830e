using Velopack;
using Velopack.Sources;

namespace GlanceSwitch.Services;

using GlanceSwitch.Platform;

/// <summary>Velopack updates from a simple web feed. Only an installed copy updates.</summary>
internal sealed class Updater
{
    /// <summary>The update feed.</summary>
    public const string FeedUrl = "https://updates.example/download/windows";

    private readonly UpdateManager _manager;
    private UpdateInfo _ready;
    private bool _checking;

    public event Action<string> UpdateReady;

    public Updater()
    {
        try
        {
            var manager = new UpdateManager(new SimpleWebSource(FeedUrl));
            // A portable or debug copy leaves the manager null, which turns every update call into
            // a no-op.
            _manager = manager.IsInstalled ? manager : null;   // only a real install updates
        }
        catch (Exception error) { AppLog.Write("updater unavailable: " + error.Message); }
    }

    public bool Available => _manager != null;
    public string ReadyVersion => _ready?.TargetFullRelease.Version.ToString();
    public string CurrentVersion =>
        _manager?.CurrentVersion?.ToString() ??
        typeof(Updater).Assembly.GetName().Version?.ToString(3) ?? "?";

    /// <summary>Check, download, and report — answers "current", "ready", or a message for the user.</summary>
    public async Task<string> CheckAsync()
    {
        if (_manager == null) return "Updates are only available in the installed app.";
        // Once downloaded, further checks report ready without contacting the feed again.
        if (_ready != null) return "ready";
        // A check already running answers "current" instead of starting a second download.
        if (_checking) return "current";
        _checking = true;
        try
        {
            // ConfigureAwait(true) keeps the continuation on the caller's context, so UpdateReady
            // handlers run there too.
            var update = await _manager.CheckForUpdatesAsync().ConfigureAwait(true);
            if (update is null) return "current";
            await _manager.DownloadUpdatesAsync(update).ConfigureAwait(true);
            _ready = update;
            UpdateReady?.Invoke(update.TargetFullRelease.Version.ToString());
            return "ready";
        }
        catch (Exception error)
        {
            AppLog.Write("update check failed: " + error.Message);
            return "Couldn't check for updates. Check your internet connection.";
        }
        finally { _checking = false; }
    }

    /// <summary>Hands off to Velopack's updater and restarts this process into the new build.</summary>
    public void RestartToUpdate()
    {
        if (_manager == null || _ready == null) return;
        _manager.ApplyUpdatesAndRestart(_ready.TargetFullRelease);
    }

    /// <summary>Applies the downloaded update silently once this process has exited, without relaunching.</summary>
    public void ApplyOnExit()
    {
        if (_manager == null || _ready == null) return;
        try { _manager.WaitExitThenApplyUpdates(_ready.TargetFullRelease, silent: true, restart: false); }
        catch (Exception error) { AppLog.Write("update on exit failed: " + error.Message); }
    }
}

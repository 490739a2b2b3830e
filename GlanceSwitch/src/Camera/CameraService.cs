using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Media.Imaging;
using Windows.Devices.Enumeration;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using GlanceSwitch.Core.Diagnostics;
using GlanceSwitch.Core.Tracking;

namespace GlanceSwitch.Camera;

/// <summary>
/// Reads a camera through MediaFrameReader and turns frames into head poses. Frame events arrive
/// on a non-UI thread; consumers marshal themselves.
/// </summary>
sealed class CameraService : IDisposable
{
    const double MaxFps = 15;

    public event Action<Pose?, bool>? Frame;

    public event Action<CameraProblem, string?>? Problem;

    public event Action? CamerasChanged;

    readonly DeviceWatcher _watcher;

    bool _watcherReady;

    readonly SemaphoreSlim _gate = new(1, 1);
    readonly FaceTracker _tracker = new(FaceTracker.DefaultModelDirectory);
    readonly PoseSmoother _smoother = new();
    readonly Stopwatch _clock = Stopwatch.StartNew();

    MediaCapture? _capture;
    MediaFrameReader? _reader;
    string? _activeCameraId;

    int _generation;
    double _nextFrameDue;

    long _lastFrameTicks;
    static readonly TimeSpan FirstFrameTimeout = TimeSpan.FromSeconds(10);
    static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(6);

    int _processing;
    byte[] _pixels = Array.Empty<byte>();
    Timer? _watchdog;

    // Debug source: an MJPEG HTTP stream standing in for a camera. The id appears in the camera
    // list so the per-camera pick works, but it's minted by a setting and never persisted.
    const string NetworkCameraId = "network-debug";

    public static string? DebugUrl { get; set; }

    CancellationTokenSource? _network;
    TimeSpan _openedAt;

    public CameraService()
    {
        _watcher = DeviceInformation.CreateWatcher(DeviceClass.VideoCapture);
        _watcher.Added += (_, _) => { if (_watcherReady) CamerasChanged?.Invoke(); };
        _watcher.Removed += (_, _) => { if (_watcherReady) CamerasChanged?.Invoke(); };
        _watcher.Updated += (_, _) => { };  // without an Updated handler, Added and Removed stop after the first enumeration
        _watcher.EnumerationCompleted += (_, _) => _watcherReady = true;
        _watcher.Start();
    }

    /// <summary>Every frame-source group Windows exposes, panel cameras first.</summary>
    public static async Task<List<CameraInfo>> AvailableAsync()
    {
        var cameras = new List<CameraInfo>();
        if (!string.IsNullOrEmpty(DebugUrl))
            cameras.Add(new CameraInfo(NetworkCameraId, "Network camera (debug)", true, false));
        var groups = await MediaFrameSourceGroup.FindAllAsync();
        foreach (var group in groups)
        {
            var color = group.SourceInfos.FirstOrDefault(s => s.SourceKind == MediaFrameSourceKind.Color);
            if (color is null) continue;

            var panel = color.DeviceInformation?.EnclosureLocation?.Panel;
            var external = panel is null or Panel.Unknown;
            var name = group.DisplayName;
            var isVirtual = name.Contains("virtual", StringComparison.OrdinalIgnoreCase)
                || name.Contains("OBS", StringComparison.Ordinal);
            cameras.Add(new CameraInfo(group.Id, name, external, isVirtual));
        }
        return cameras;
    }

    /// <summary>Picks the camera to use: the saved id if it's still present, otherwise the most
    /// likely webcam — a real external device, not a virtual one or the internal IR camera.</summary>
    public static CameraInfo? Pick(IReadOnlyList<CameraInfo> cameras, string? id) =>
        (!string.IsNullOrEmpty(id) ? cameras.FirstOrDefault(c => c.Id == id) : null)
        ?? cameras.FirstOrDefault(c => c.External && !c.Virtual)
        ?? cameras.FirstOrDefault(c => !c.External) ?? cameras.FirstOrDefault();

    public Task StartAsync(string? cameraId) => Task.Run(() => StartCore(cameraId));

    public Task StopAsync() => Task.Run(StopCore);

    async Task StartCore(string? cameraId)
    {
        await _gate.WaitAsync();
        try
        {
            var camera = Pick(await AvailableAsync(), cameraId);
            if (camera is not null && camera.Id == _activeCameraId && Running) return;

            await StopLocked();
            if (camera is null) { Report(CameraProblem.NotFound, "No usable camera found"); return; }
            if (camera.Id == NetworkCameraId) { OpenNetwork(camera); return; }
            await OpenLocked(camera);
        }
        finally { _gate.Release(); }
    }

    async Task StopCore()
    {
        await _gate.WaitAsync();
        try { await StopLocked(); }
        finally { _gate.Release(); }
    }

    async Task OpenLocked(CameraInfo camera)
    {
        MediaFrameSourceGroup? group = await MediaFrameSourceGroup.FromIdAsync(camera.Id);
        if (group is null) { Report(CameraProblem.NotFound, "No usable camera found"); return; }

        // A camera app already holding the device is the common cause of open failures, so try
        // for a shared handle first and fall back only to exclusive.
        Exception? lastError = null;
        foreach (var mode in new[] { MediaCaptureSharingMode.SharedReadOnly, MediaCaptureSharingMode.ExclusiveControl })
        {
            var capture = new MediaCapture();
            MediaFrameReader? reader = null;
            try
            {
                await capture.InitializeAsync(new MediaCaptureInitializationSettings
                {
                    SourceGroup = group,
                    SharingMode = mode,
                    StreamingCaptureMode = StreamingCaptureMode.Video,
                    MemoryPreference = MediaCaptureMemoryPreference.Cpu
                });

                var source = capture.FrameSources.Values.FirstOrDefault(s =>
                    s.Info.SourceKind == MediaFrameSourceKind.Color &&
                    s.Info.MediaStreamType == MediaStreamType.VideoPreview)
                    ?? capture.FrameSources.Values.First(s => s.Info.SourceKind == MediaFrameSourceKind.Color);

                if (mode == MediaCaptureSharingMode.ExclusiveControl) await PreferHd(source);

                reader = await capture.CreateFrameReaderAsync(source, Windows.Media.MediaProperties.MediaEncodingSubtypes.Bgra8);
                reader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
                reader.FrameArrived += OnFrameArrived;

                var status = await reader.StartAsync();
                if (status != MediaFrameReaderStartStatus.Success)
                {
                    reader.Dispose();
                    capture.Dispose();
                    lastError = new InvalidOperationException(status.ToString());
                    continue;
                }

                capture.Failed += (_, args) => Fail(CameraProblem.Failed, args.Message);
                _capture = capture;
                _reader = reader;
                _activeCameraId = camera.Id;
                _tracker.Reset();
                _smoother.Reset();
                _lastFrameTicks = 0;
                var generation = ++_generation;
                TrackingLog.Event($"camera open {camera.Name} mode={mode}");
                _watchdog = new Timer(_ => Watch(generation), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
                _openedAt = _clock.Elapsed;
                return;
            }
            catch (UnauthorizedAccessException ex)
            {
                // Privacy off: every mode denies alike, so don't bother with the next one.
                reader?.Dispose();
                capture.Dispose();
                Report(CameraProblem.AccessDenied, "Camera access is off in Windows privacy settings");
                AppLogWrite("camera access denied: " + ex.Message);
                return;
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException or ArgumentException)
            {
                reader?.Dispose();
                capture.Dispose();
                lastError = ex;
            }
        }

        AppLogWrite($"camera open failed: {lastError}");
        var inUse = lastError is System.Runtime.InteropServices.COMException com
            && (uint)com.HResult is 0x80070020 or 0xC00D3704 or 0xC00DABE4;
        Report(inUse ? CameraProblem.InUse : CameraProblem.Failed,
            inUse ? "The camera is in use by another app" : "The camera couldn't be opened");
    }

    /// <summary>A camera streams at whatever resolution the driver defaults to, which can leave
    /// the face too few pixels to detect. Pick the largest format up to 1280x720 at about 30 fps;
    /// the analysis is throttled to 15 fps anyway.</summary>
    static async Task PreferHd(MediaFrameSource source)
    {
        var format = source.SupportedFormats
            .Where(f => f.VideoFormat.Width <= 1280 && f.VideoFormat.Height <= 720 && f.FrameRate.Denominator != 0)
            .OrderByDescending(f => f.VideoFormat.Width * f.VideoFormat.Height)
            .ThenBy(f => Math.Abs((double)f.FrameRate.Numerator / f.FrameRate.Denominator - 30))
            .FirstOrDefault();
        if (format is null) return;

        // Best effort: if the driver refuses, the device's own default format still works.
        try { await source.SetFormatAsync(format); }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException) { }
    }

    void OnFrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        var generation = _generation;
        var now = _clock.Elapsed.TotalSeconds;
        var first = _lastFrameTicks == 0;
        _lastFrameTicks = _clock.Elapsed.Ticks;
        if (first) Report(CameraProblem.None, null);

        if (now < _nextFrameDue - 0.012 || Interlocked.Exchange(ref _processing, 1) == 1)
        {
            using var dropped = sender.TryAcquireLatestFrame();
            return;
        }

        _nextFrameDue = Math.Max(_nextFrameDue, now - 1.0 / MaxFps) + 1.0 / MaxFps;
        try
        {
            using var reference = sender.TryAcquireLatestFrame();
            var frame = reference?.VideoMediaFrame;
            // Some cameras hand back frames as a Direct3D surface with no SoftwareBitmap; the
            // tracker only takes managed pixels, so that means a CPU readback on the callback thread.
            var bitmap = frame?.SoftwareBitmap
                ?? (frame?.Direct3DSurface is { } surface ? SoftwareBitmap.CreateCopyFromSurfaceAsync(surface).AsTask().GetAwaiter().GetResult() : null);
            if (bitmap is null) return;

            using (bitmap) if (Copy(bitmap) is { } copied) Analyze(copied, now, generation);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or ObjectDisposedException or InvalidOperationException)
        {
            // frame source went away underneath us
        }
        finally { Volatile.Write(ref _processing, 0); }
    }

    void Analyze(Frame frame, double now, int generation)
    {
        var (status, reading) = _tracker.Process(frame);

        // A stop that landed during analysis owns _smoother and the UI view now; don't write
        // either back or the smoother stays armed across the restart.
        if (generation != _generation) return;

        var pose = _smoother.Add(reading, now);
        Frame?.Invoke(pose, status == FaceStatus.TooSmall);
    }

    /// <summary>MJPEG loop: one reader pulls part headers off the single stream; every
    /// Content-Length-framed JPEG becomes a frame, JPEG decode runs on its own thread so slow
    /// tracking drops frames instead of stalling the read.</summary>
    void OpenNetwork(CameraInfo camera)
    {
        var cts = new CancellationTokenSource();
        _network = cts;
        _activeCameraId = camera.Id;
        _tracker.Reset();
        _smoother.Reset();
        _lastFrameTicks = 0;
        var generation = ++_generation;
        _openedAt = _clock.Elapsed;
        _watchdog = new Timer(_ => Watch(generation), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        TrackingLog.Event("camera open network " + DebugUrl);

        var url = DebugUrl!;
        new Thread(() => NetworkLoop(url, cts.Token, generation))
            { IsBackground = true, Name = "Glance Switch network camera" }.Start();
    }

    void NetworkLoop(string url, CancellationToken token, int generation)
    {
        byte[]? latest = null;
        using var ready = new SemaphoreSlim(0, 1);
        new Thread(() =>
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    ready.Wait(token);
                    var bytes = Interlocked.Exchange(ref latest, null);
                    if (bytes is null) continue;
                    var now = _clock.Elapsed.TotalSeconds;
                    if (now < _nextFrameDue - 0.012) continue;
                    _nextFrameDue = Math.Max(_nextFrameDue, now - 1.0 / MaxFps) + 1.0 / MaxFps;

                    try
                    {
                        // The stream's parts must be image/jpeg; JpegBitmapDecoder handles that.
                        var source = new FormatConvertedBitmap(
                            new JpegBitmapDecoder(new MemoryStream(bytes), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0],
                            System.Windows.Media.PixelFormats.Bgra32, null, 0);
                        var width = source.PixelWidth;
                        var height = source.PixelHeight;
                        if (_pixels.Length != width * height * 4) _pixels = new byte[width * height * 4];
                        source.CopyPixels(_pixels, width * 4, 0);
                        Analyze(new Frame(_pixels, width, height, width * 4), now, generation);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // A part that won't decode or analyse is dropped like a skipped frame; on
                        // this thread the exception would end the process.
                        AppLogWrite("network camera frame: " + ex.Message);
                    }
                }
            }
            // The read loop disposes the semaphore when it ends; the stop it reports cancels the token.
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException) { }
        }) { IsBackground = true, Name = "Glance Switch network camera analysis" }.Start();

        try
        {
            using var http = new System.Net.Http.HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            using var stream = http.GetStreamAsync(url, token).GetAwaiter().GetResult();
            while (!token.IsCancellationRequested)
            {
                var contentLength = -1;
                string? line;
                while ((line = ReadLine(stream)) is not null)
                {
                    if (line.Length == 0) { if (contentLength >= 0) break; continue; } // skip preamble
                    var colon = line.IndexOf(':');
                    if (colon > 0 && line[..colon].Trim().Equals("Content-length", StringComparison.OrdinalIgnoreCase))
                        contentLength = int.Parse(line[(colon + 1)..].Trim(), CultureInfo.InvariantCulture);
                }
                if (line is null) throw new EndOfStreamException("stream ended");

                var bytes = new byte[contentLength];
                stream.ReadExactly(bytes);

                var first = _lastFrameTicks == 0;
                _lastFrameTicks = _clock.Elapsed.Ticks;
                if (first) Report(CameraProblem.None, null);

                Volatile.Write(ref latest, bytes);
                if (ready.CurrentCount == 0) { try { ready.Release(); } catch (SemaphoreFullException) { } }
            }
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            AppLogWrite("network camera: " + ex.Message);
            if (generation == _generation) Fail(CameraProblem.Failed, "Network camera unavailable");
        }
        catch when (token.IsCancellationRequested) { }
    }

    static string? ReadLine(Stream stream)
    {
        var bytes = new List<byte>(64);
        while (true)
        {
            var b = stream.ReadByte();
            if (b < 0) return bytes.Count == 0 ? null : System.Text.Encoding.ASCII.GetString([.. bytes]);
            if (b == '\n') return System.Text.Encoding.ASCII.GetString([.. bytes]).TrimEnd('\r');
            bytes.Add((byte)b);
        }
    }

    void Watch(int generation)
    {
        if (generation != _generation || !Running) return;
        var now = _clock.Elapsed;
        if (_lastFrameTicks == 0)
        {
            if (now - _openedAt > FirstFrameTimeout) Fail(CameraProblem.NoVideo, "Camera isn't sending video");
        }
        else if (now - TimeSpan.FromTicks(_lastFrameTicks) > StallTimeout)
            Fail(CameraProblem.NoVideo, "Camera stopped sending video");
    }

    /// <summary>Tears the session down and reports why. Called off the capture callback thread:
    /// StopLocked takes the gate the open path holds, and a session that yields no frames can sit
    /// inside the camera driver far longer than StallTimeout.</summary>
    void Fail(CameraProblem problem, string? message) =>
        Task.Run(async () => { await StopCore(); Report(problem, message); });

    async Task StopLocked()
    {
        _generation++; // invalidate callbacks already queued
        _watchdog?.Dispose();
        _watchdog = null;

        var reader = _reader;
        if (reader is not null)
        {
            reader.FrameArrived -= OnFrameArrived;
            try { await reader.StopAsync(); }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or ObjectDisposedException) { }
            reader.Dispose();
        }
        _capture?.Dispose();
        _network?.Cancel();
        _network = null;
        _reader = null;
        _capture = null;
        _activeCameraId = null;
        _smoother.Reset();
    }

    public bool Running => _capture is not null || _network is not null;
    public string? ActiveCameraId => _activeCameraId;

    Frame? Copy(SoftwareBitmap bitmap)
    {
        SoftwareBitmap? converted = null;
        try
        {
            if (bitmap.BitmapPixelFormat != BitmapPixelFormat.Bgra8)
                converted = bitmap = SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Ignore);

            var width = bitmap.PixelWidth;
            var height = bitmap.PixelHeight;
            if (width <= 0 || height <= 0) return null;

            if (_pixels.Length != width * height * 4) _pixels = new byte[width * height * 4];
            bitmap.CopyToBuffer(_pixels.AsBuffer());
            return new Frame(_pixels, width, height, width * 4);
        }
        finally { converted?.Dispose(); }
    }

    void Report(CameraProblem problem, string? message)
    {
        if (problem != CameraProblem.None) TrackingLog.Event($"camera problem {problem}: {message}");
        Problem?.Invoke(problem, message);
    }

    static void AppLogWrite(string message) => Platform.AppLog.Write(message);

    public void Dispose()
    {
        try { _watcher.Stop(); } catch (InvalidOperationException) { }
        // The UI thread holds this for a couple of seconds at most; a frame still inside the
        // tracker would otherwise hit disposed native sessions.
        if (StopAsync().Wait(TimeSpan.FromSeconds(3)))
            _tracker.Dispose();
    }
}

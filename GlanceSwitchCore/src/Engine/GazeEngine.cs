using System;
using System.Collections.Generic;
using System.Linq;
using GlanceSwitch.Core.Diagnostics;
using GlanceSwitch.Core.Gaze;
using GlanceSwitch.Core.Geometry;
using GlanceSwitch.Core.Settings;
using GlanceSwitch.Core.Tracking;

namespace GlanceSwitch.Core.Engine;

public sealed record GazeState(string FacingId, string FacingName, PointD? Point, bool Eyes);

/// <summary>
/// Decides what the gaze means: where it is in display terms, how clicks compare with it, and
/// what can be learned from them.
/// </summary>
public sealed class GazeEngine
{
	private AppSettings _settings;
	private IFocusDriver _focus;
	private IInputState _input;

	private readonly GazeClassifier _classifier = new();
	private readonly DriftMonitor _drift = new();
	private FocusTarget? _pendingTarget;
	private FocusTarget? _appliedTarget;
	private double _pendingSince;
	private int _frameCount;
	private string? _gazeDisplay;
	private readonly OneEuroFilter _gazeX = new(0.6, 0.004);
	private readonly OneEuroFilter _gazeY = new(0.6, 0.004);
	private (Pose Pose, double At)? _lastPose;

	public GazeEngine(AppSettings settings, IFocusDriver focus, IInputState input) {
		_settings = settings;
		_focus = focus;
		_input = input;
	}

	public DriftMonitor Drift => _drift;

	public string? CurrentDisplay => _classifier.Current;

	public void Reset(string? display) {
		_classifier.Reset(display);
		_pendingTarget = null;
		_appliedTarget = null;
	}
	public void HoldOff() {
		_classifier.HoldOff();
		_pendingTarget = null;
	}

	/// <summary>
	/// The average reference face height over all calibrated screens, or 0.3 when none is calibrated.
	/// </summary>
	private static double AverageReference(IReadOnlyDictionary<string, ScreenCalibration> calibration) {
		return calibration.Count == 0 ? 0.3 : calibration.Values.Average(c => c.ReferenceFaceHeight);
	}

	/// <summary>Gaze as a point on the screen it estimates, if that screen is calibrated.</summary>
	public static PointD? GazePoint(Pose pose, Display display, IReadOnlyDictionary<string, ScreenCalibration> calibration) {
		// Screens without a calibration yield no point, so callers cannot place gaze on them.
		if (!calibration.TryGetValue(display.Id, out var cal)) {
			return null;
		}
		if (cal.Estimate(pose) is not { } normalized) {
			return null;
		}
		// Maps a normalized estimate into desktop coordinates; for example 0.5 on a display at X
		// 1920 and 1280 wide gives X 2560.
		return new PointD(display.Bounds.X + normalized.X * display.Bounds.Width, display.Bounds.Y + normalized.Y * display.Bounds.Height);
	}

	/// <summary>Raw estimate, smoothed point by point. Resets when the estimated screen changes.</summary>
	private PointD? SmoothedGazePoint(Pose pose, Display display, IReadOnlyDictionary<string, ScreenCalibration> calibration, double now) {
		if (GazePoint(pose, display, calibration) is not { } raw) {
			return null;
		}
		// Filter state from one screen would drag the first points on another toward the old
		// position, so both axes restart on a switch.
		if (_gazeDisplay != display.Id) {
			_gazeDisplay = display.Id;
			_gazeX.Reset();
			_gazeY.Reset();
		}
		return new PointD(_gazeX.Filter(raw.X, now), _gazeY.Filter(raw.Y, now));
	}

	/// <summary>
	/// One camera frame: decides which calibrated screen is faced and where on it the gaze falls,
	/// and moves focus there through the focus driver once the dwell times have passed. Null when
	/// there is no face or no connected display is calibrated.
	/// </summary>
	public GazeState? Update(Pose? pose, IReadOnlyList<Display> displays, IReadOnlyDictionary<string, ScreenCalibration> calibration, double now) {
		if (pose is not { } current) {
			TrackingLog.NoFace();
			_pendingTarget = null;
			return null;
		}
		_lastPose = (current, now);
		_frameCount++;
		var connected = calibration.Where(kv => displays.Any(d => d.Id == kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
		if (connected.Count == 0) {
			return null;
		}

		// Typing and mouse use hold every switch: no candidate builds up and no window is pending.
		bool held = (_settings.PauseWhileTyping && _input.SecondsSinceKeyDown < _settings.TypingGraceSeconds) || _input.MouseRecentlyUsed;
		if (held) {
			HoldOff();
		}
		string? switched = null;
		if (connected.Count == 1) {
			// The classifier needs two screens; with one there is nothing to decide.
			if (_classifier.Current != connected.Keys.First()) {
				_classifier.Reset(connected.Keys.First());
			}
		} else {
			var normalized = current.Normalized(AverageReference(connected));
			switched = _classifier.Update(normalized, AdjustedScreens(current, connected), _settings.DwellMs / 1000, _settings.SwitchPoint, now,
				other => EyeVote(current, _classifier.Current, other, connected));
		}
		if (_classifier.Current is not { } facingId || displays.FirstOrDefault(d => d.Id == facingId) is not { } facing) {
			return null;
		}

		var point = SmoothedGazePoint(current, facing, connected, now);
		bool eyes = connected[facingId].UnclampedEyeEstimate(current) is not null;
		if (point is { } shown && _frameCount % 5 == 0) {
			TrackingLog.Gaze(facing.Name, shown, eyes);
		}
		if (switched is not null) {
			_pendingTarget = null;
			_appliedTarget = null;
			if (_focus.FocusedDisplay(displays)?.Id != facing.Id) {
				_focus.FocusDisplay(facing, displays, point);
			}
		} else if (!held && _settings.FocusWithinScreen && point is { } gaze) {
			// The same window or pane must stay under the gaze for the within-screen dwell.
			var target = _focus.TargetAt(gaze);
			if (_pendingTarget is null || !_pendingTarget.Same(target)) {
				_pendingTarget = target;
				_pendingSince = now;
			} else if (now - _pendingSince >= _settings.WithinDwellMs / 1000 && _appliedTarget?.Same(target) != true) {
				_focus.Apply(target, displays, _settings.AllowClick);
				_appliedTarget = target;
			}
		}
		return new GazeState(facing.Id, facing.Name, point, eyes);
	}

	/// <summary>The last head pose, if it was seen less than a quarter second ago.</summary>
	private Pose? RecentPose(double now) {
		// A pose 0.25 seconds old or older is treated as stale, so clicks made while the face is
		// lost are neither checked nor learned from.
		if (_lastPose is not { } last || now - last.At >= 0.25) {
			return null;
		}
		return last.Pose;
	}

	/// <summary>
	/// Checks a click against where the recent head pose says the user was looking. Records a
	/// match or a miss for the clicked screen and returns that screen when drift is detected.
	/// </summary>
	public Display? CheckDrift(
		PointD point, double now, IReadOnlyList<Display> displays,
		IReadOnlyDictionary<string, ScreenCalibration> calibration,
		bool layoutChanged, Action acceptLayout) {
		// Without a fresh pose there is nothing to compare the click against, and no drift result
		// is recorded.
		if (RecentPose(now) is not { } pose) {
			return null;
		}
		var actual = Displays.Containing(point, displays);
		// Clicks outside every display, or on an uncalibrated one, record nothing.
		if (actual is null || !calibration.TryGetValue(actual.Id, out _)) {
			return null;
		}

		// Which screen the perceived gaze says is being looked at. With more than one calibrated
		// screen, a different screen counts as a miss; otherwise the mapped point is compared with
		// the click.
		var perceived = GazeClassifier.NearestScreen(pose.Normalized(AverageReference(calibration)), AdjustedScreens(pose, calibration));
		bool mismatch;
		// With a single calibrated screen the nearest screen is always that one, so only the point
		// distance can reveal drift there.
		if (calibration.Count > 1 && perceived is not null && perceived != actual.Id) {
			mismatch = true;
		} else if (calibration[actual.Id].Estimate(pose) is { } mapped) {
			var normalized = Normalized(point, actual);
			// The distance is in normalized screen units, so 0.35 is about a third of the screen's
			// size on either axis.
			mismatch = PointD.Distance(mapped, normalized) > 0.35;
		} else {
			// When the calibration gives no estimate, the click is left out rather than counted as
			// a match or a miss.
			return null;
		}

		bool triggered = _drift.Record(actual.Id, mismatch);
		// A changed layout is accepted only once the drift monitor says this screen checks out,
		// never on a single click.
		if (layoutChanged && _drift.ChecksOut(actual.Id)) {
			acceptLayout();
		}
		return triggered ? actual : null;
	}

	/// <summary>
	/// If clicks are being learned: updates the clicked screen's head offset from the click, and
	/// adds the click as a sample when it lands on the current screen and agrees with the estimate.
	/// </summary>
	public bool LearnFromClick(
		PointD point, double now, IReadOnlyList<Display> displays,
		IReadOnlyDictionary<string, ScreenCalibration> calibration) {
		if (!_settings.LearnFromClicks || RecentPose(now) is not { } pose) {
			return false;
		}
		if (Displays.Containing(point, displays) is not { } actual || !calibration.TryGetValue(actual.Id, out var cal)) {
			return false;
		}
		var own = Normalized(point, actual);

		// The head offset is updated from every click on a calibrated screen, even one that then
		// fails the agreement test.
		cal.AddHeadOffset(pose, own);
		// The agreement test uses the estimate after the offset update and allows 0.45, wider than
		// the 0.35 drift limit.
		bool agrees = cal.Estimate(pose) is { } mapped && PointD.Distance(mapped, own) <= 0.45;
		// Samples are added only on the screen the classifier already holds, so a click made just
		// before a switch cannot teach the wrong mapping.
		if (actual.Id == _classifier.Current && agrees) {
			cal.AddClick(new GazeSample(pose, own, false));
		}
		return true;
	}

	/// <summary>
	/// Results lie in 0..1 inside the display; this relies on non-zero bounds.
	/// </summary>
	private static PointD Normalized(PointD point, Display display) =>
		new((point.X - display.Bounds.X) / display.Bounds.Width, (point.Y - display.Bounds.Y) / display.Bounds.Height);

	/// <summary>
	/// Each screen's calibration dots adjusted for the head pose, at the largest blend that keeps
	/// the screens far enough apart; the observed dots when no blend does.
	/// </summary>
	public static IReadOnlyDictionary<string, IReadOnlyList<CalPoint>> AdjustedScreens(
		Pose pose, IReadOnlyDictionary<string, ScreenCalibration> calibration) {
		var observed = calibration.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<CalPoint>)kv.Value.Dots);
		// With fewer than two screens there is no separation to protect, so the full adjustment is
		// always used.
		if (calibration.Count < 2) {
			return calibration.ToDictionary(kv => kv.Key, kv => kv.Value.AdjustedDots(pose, 1.0));
		}

		// Blended screens must stay at least half as far apart as the observed ones and never
		// closer than 2.0; if even the 0.25 blend fails, the unadjusted dots are returned.
		var needed = Math.Max(2.0, 0.5 * GazeClassifier.Gap(observed));
		foreach (var scale in new[] { 1.0, 0.75, 0.5, 0.25 }) {
			var blend = calibration.ToDictionary(kv => kv.Key, kv => kv.Value.AdjustedDots(pose, scale));
			if (GazeClassifier.Gap(blend) >= needed) {
				return blend;
			}
		}
		return observed;
	}

	/// <summary>
	/// Eye-orientation vote: true when eye orientation alone clearly favors the other display,
	/// false when it clearly favors the current one, null when it has nothing useful to say.
	/// </summary>
	public static bool? EyeVote(Pose pose, string? current, string other, IReadOnlyDictionary<string, ScreenCalibration> calibration) {
		// Positive when inside the unit square and negative when outside; the value is the
		// distance to the nearest edge.
		static double Inside(PointD p) => Math.Min(Math.Min(p.X, 1 - p.X), Math.Min(p.Y, 1 - p.Y));
		if (current is null || !calibration.TryGetValue(current, out var homeFit) || !calibration.TryGetValue(other, out var awayFit)) {
			return null;
		}
		if (homeFit.UnclampedEyeEstimate(pose) is not { } home || awayFit.UnclampedEyeEstimate(pose) is not { } away) {
			return null;
		}
		// Each screen needs a clear margin of 0.02 either way, so estimates close to an edge give
		// no vote.
		if (Inside(away) > 0.02 && Inside(home) < -0.02) {
			return true;
		}
		if (Inside(home) > 0.02 && Inside(away) < -0.02) {
			return false;
		}
		return null;
	}
}

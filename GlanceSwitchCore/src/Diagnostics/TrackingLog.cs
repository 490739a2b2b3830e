/*
 * Keeps a bounded, timestamped ring of tracker events in memory. Each public method formats one
 * event into a line and passes it to Record. Record stamps the line with seconds since the class
 * started, stores it under a lock, and optionally echoes it to debug output and to Sink. Recent
 * returns a copy of the stored lines, oldest first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using GlanceSwitch.Core.Geometry;
using GlanceSwitch.Core.Tracking;

namespace GlanceSwitch.Core.Diagnostics;

/// <summary>
/// Bounded record of why the tracker decided what it did: raw and filtered head poses, eye
/// openness, the gaze estimate and the focus decisions. Nothing is written anywhere on its own.
/// A test can ask for the recorded lines, and <see cref="Sink"/> optionally receives each line
/// as it is recorded.
/// </summary>
public static class TrackingLog
{
	private const int Capacity = 8000;
	private static readonly Lock Gate = new();
	private static readonly List<string> Lines = new();
	private static readonly Stopwatch Clock = Stopwatch.StartNew();
	/// <summary>
	/// Index of the oldest line once the buffer is full; it stays 0 until Lines reaches Capacity.
	/// </summary>
	private static int _head;

	public static bool Echo { get; set; }
	public static Action<string>? Sink { get; set; }

	public static IReadOnlyList<string> Recent() {
		using (Gate.EnterScope()) {
			var ordered = new List<string>();
			// Unrolls the ring into oldest-first order: with _head 3, entries 3 to 7999 come
			// first, then 0 to 2.
			ordered.AddRange(Lines.Skip(_head));
			ordered.AddRange(Lines.Take(_head));
			return ordered.AsReadOnly();
		}
	}

	private static void Record(string line) {
		var stamped = Clock.Elapsed.TotalSeconds.ToString("F3", CultureInfo.InvariantCulture) + " " + line;
		using (Gate.EnterScope()) {
			if (Lines.Count < Capacity) {
				Lines.Add(stamped);
			} else {
				// Overwrites the oldest line and advances the head, wrapping to 0 after index
				// 7999.
				Lines[_head] = stamped;
				_head = (_head + 1) % Capacity;
			}
		}
		// Echo and Sink run after the lock is released, so Sink callbacks never run while Gate is
		// held.
		if (Echo) {
			Debug.WriteLine("[GlanceSwitch] " + stamped);
		}
		Sink?.Invoke(stamped);
	}

	/// <summary>
	/// Null, NaN and infinite values print as "-". Invariant culture keeps "." as the decimal mark,
	/// so F(1.2345, 2) gives "1.23".
	/// </summary>
	private static string F(double? value, int digits) =>
		value is { } v && double.IsFinite(v) ? v.ToString("F" + digits, CultureInfo.InvariantCulture) : "-";

	public static void Frame(Pose raw, Pose filtered, double? openness, double? typicalOpenness) {
		Record($"frame yaw={F(raw.Yaw, 2)} f={F(filtered.Yaw, 2)} pitch={F(raw.Pitch, 2)} f={F(filtered.Pitch, 2)} " +
			$"eyeX={F(raw.EyeX, 3)} f={F(filtered.EyeX, 3)} eyeY={F(raw.EyeY, 3)} f={F(filtered.EyeY, 3)} " +
			$"face={F(raw.FaceHeight, 3)} fx={F(raw.FaceX, 3)} fy={F(raw.FaceY, 3)} " +
			$"open={F(openness, 3)} typical={F(typicalOpenness, 3)}");
	}

	public static void NoFace() => Record("noface");

	public static void Gaze(string display, PointD point, bool eyes) =>
		Record($"gaze display={display} x={F(point.X, 0)} y={F(point.Y, 0)} model={(eyes ? "eyes" : "head")}");

	public static void Decision(string? current, string? target, double progress, double threshold, bool? eyes) {
		// A null vote logs "none", true logs "other" and false logs "stay".
		var mark = eyes is null ? "none" : (eyes.Value ? "other" : "stay");
		Record($"decide current={current ?? "-"} target={target ?? "-"} progress={F(progress, 3)} " +
			$"threshold={F(threshold, 3)} eyes={mark}");
	}

	public static void OffLine(string? current, string target, double degrees) =>
		Record($"offline current={current} target={target} degrees={F(degrees, 1)}");

	public static void Switched(string display) => Record("switch to=" + display);
	public static void Focus(string message) => Record("focus " + message);
	public static void Event(string message) => Record("event " + message);
}

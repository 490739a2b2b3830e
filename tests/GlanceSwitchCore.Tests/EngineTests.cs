using GlanceSwitch.Core.Engine;
using GlanceSwitch.Core.Geometry;
using GlanceSwitch.Core.Settings;
using GlanceSwitch.Core.Tracking;

namespace GlanceSwitchCore.Tests;

public class EngineTests
{
    /// <summary>Records what the engine asks of the focus driver; windows are the halves of each display.</summary>
    private sealed class Focus : IFocusDriver
    {
        public string? Focused;
        public readonly List<string> Moves = new();
        public readonly List<string> Applied = new();

        private sealed class Half(string name, RectD frame) : FocusTarget
        {
            public string Name { get; } = name;
            public override RectD Frame { get; } = frame;
            public override bool Same(FocusTarget other) => other is Half h && h.Name == Name;
        }

        public Display? FocusedDisplay(IReadOnlyList<Display> displays) => displays.FirstOrDefault(d => d.Id == Focused);

        public void FocusDisplay(Display display, IReadOnlyList<Display> displays, PointD? gazePoint)
        {
            Focused = display.Id;
            Moves.Add(display.Id);
        }

        public FocusTarget TargetAt(PointD point)
        {
            var d = Displays.Containing(point, [GazeTests.Left, GazeTests.Right])!;
            var left = point.X < d.Bounds.MidX;
            return new Half(d.Id + (left ? ":left" : ":right"), d.Bounds with { Width = d.Bounds.Width / 2 });
        }

        public void Apply(FocusTarget target, IReadOnlyList<Display> displays, bool allowClick) => Applied.Add(((Half)target).Name);
    }

    private sealed class Input : IInputState
    {
        public double SecondsSinceKeyDown { get; set; } = 60;
        public bool MouseRecentlyUsed { get; set; }
        public PointD Cursor => new(0, 0);
    }

    private readonly Display[] _displays = [GazeTests.Left, GazeTests.Right];
    private readonly AppSettings _settings = new() { DwellMs = 300, WithinDwellMs = 400, FocusWithinScreen = false };
    private readonly Focus _focus = new();
    private readonly Input _input = new();
    private readonly Sim _sim;
    private readonly Dictionary<string, GlanceSwitch.Core.Gaze.ScreenCalibration> _calibration;
    private readonly GazeEngine _engine;
    private double _now;

    public EngineTests()
    {
        (_sim, _calibration) = GazeTests.TwoScreens();
        _engine = new GazeEngine(_settings, _focus, _input);
    }

    private GazeState? Look(Display d, PointD at, double seconds)
    {
        GazeState? state = null;
        for (var end = _now + seconds; _now < end; _now += 1 / Sim.Fps)
            state = _engine.Update(_sim.Look(d, at), _displays, _calibration, _now);
        return state;
    }

    private static readonly PointD Middle = new(0.5, 0.5);

    [Fact]
    public void Holding_the_turn_past_the_dwell_moves_focus_once_and_a_glance_does_not()
    {
        var state = Look(GazeTests.Left, Middle, 1);
        Assert.Equal(("left", "LEFT"), (state!.FacingId, state.FacingName));
        Assert.True(state.Eyes);
        Assert.True(GazeTests.Left.Bounds.Inset(-200, -200).Contains(state.Point!.Value));
        Assert.Empty(_focus.Moves);

        Look(GazeTests.Right, Middle, 0.2);
        Look(GazeTests.Left, Middle, 1);
        Assert.Empty(_focus.Moves);

        state = Look(GazeTests.Right, Middle, 2);
        Assert.Equal(["right"], _focus.Moves);
        Assert.Equal("right", state!.FacingId);

        // No face: no state, and nothing moves.
        Assert.Null(_engine.Update(null, _displays, _calibration, _now));
        // A display that is calibrated but not connected takes no part.
        Assert.Null(_engine.Update(_sim.Look(GazeTests.Left, Middle), [], _calibration, _now));
    }

    [Fact]
    public void Typing_or_the_mouse_hold_the_switch_until_the_pause_has_passed()
    {
        Look(GazeTests.Left, Middle, 1);
        _input.SecondsSinceKeyDown = 0.5;
        Look(GazeTests.Right, Middle, 2);
        Assert.Empty(_focus.Moves);

        _input.SecondsSinceKeyDown = 60;
        _input.MouseRecentlyUsed = true;
        Look(GazeTests.Right, Middle, 2);
        Assert.Empty(_focus.Moves);

        // With the typing pause switched off, typing no longer holds anything.
        _input.MouseRecentlyUsed = false;
        _input.SecondsSinceKeyDown = 0.5;
        _settings.PauseWhileTyping = false;
        Look(GazeTests.Right, Middle, 2);
        Assert.Equal(["right"], _focus.Moves);
    }

    [Fact]
    public void A_window_within_the_screen_gets_focus_after_its_dwell_once()
    {
        _settings.FocusWithinScreen = true;
        Look(GazeTests.Left, new(0.25, 0.5), 1);
        Assert.Equal(["left:left"], _focus.Applied);

        Look(GazeTests.Left, new(0.8, 0.5), 0.3);
        Assert.Equal(["left:left"], _focus.Applied);
        Look(GazeTests.Left, new(0.8, 0.5), 1);
        Assert.Equal(["left:left", "left:right"], _focus.Applied);

        // A glance back shorter than the within dwell leaves focus where it is.
        Look(GazeTests.Left, new(0.2, 0.5), 0.2);
        Look(GazeTests.Left, new(0.8, 0.5), 1);
        Assert.Equal(["left:left", "left:right"], _focus.Applied);
    }

    [Fact]
    public void Clicks_far_from_the_gaze_report_drift_and_clicks_on_the_held_screen_are_learned()
    {
        Look(GazeTests.Left, Middle, 1);
        var farAway = new PointD(1900, 1070);
        var reported = new List<Display?>();
        for (var i = 0; i < 5; i++)
            reported.Add(_engine.CheckDrift(farAway, _now, _displays, _calibration, false, () => Assert.Fail("no layout change")));
        Assert.Equal([null, null, null, GazeTests.Left, null], reported);

        // A changed layout is taken once clicks on the screen check out again, never on one click.
        var accepted = 0;
        var looked = new PointD(960, 540);
        for (var i = 0; i < 6 && accepted == 0; i++)
        {
            Look(GazeTests.Left, Middle, 0.1);
            Assert.Null(_engine.CheckDrift(looked, _now, _displays, _calibration, true, () => accepted++));
            Assert.True(accepted == 0 || i >= 2);
        }
        Assert.Equal(1, accepted);
        // A stale pose checks nothing.
        Assert.Null(_engine.CheckDrift(farAway, _now + 1, _displays, _calibration, false, () => { }));

        var samples = _calibration["left"].ClickSamples.Count;
        Assert.True(_engine.LearnFromClick(looked, _now, _displays, _calibration));
        Assert.Equal(samples + 1, _calibration["left"].ClickSamples.Count);
        // A click on the screen not held adds no sample there.
        Assert.True(_engine.LearnFromClick(new PointD(2880, 540), _now, _displays, _calibration));
        Assert.Empty(_calibration["right"].ClickSamples);
        _settings.LearnFromClicks = false;
        Assert.False(_engine.LearnFromClick(looked, _now, _displays, _calibration));
    }
}

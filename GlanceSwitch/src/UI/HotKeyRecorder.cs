/*
 * Turns a key press into the HotKey setting. A click toggles recording, and losing focus or
 * pressing Escape ends it. The static Recording flag is shared by every instance. While recording,
 * every key press is swallowed and lone modifier presses are ignored. A press without Ctrl, Alt or
 * Win beeps; any other press becomes a modifier mask, a virtual-key code and a display name.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using GlanceSwitch.Core.Settings;

namespace GlanceSwitch.UI;

/// <summary>A button that becomes a key-capture control while recording. The press must carry
/// Ctrl, Alt or Win; Escape cancels.</summary>
internal sealed class HotKeyRecorder : Button
{
    public static bool Recording { get; private set; }

    private readonly AppSettings _settings;

    public HotKeyRecorder(AppSettings settings)
    {
        _settings = settings;
        Style = Kit.Style("SecondaryButton");
        MinWidth = 130;
        Content = settings.HotKey.Display;
        AutomationProperties.SetName(this, "Pause / resume shortcut");
        Click += (_, _) => Toggle(!Recording);
        LostKeyboardFocus += (_, _) => Toggle(false);
        // Changes made elsewhere refresh the label, except mid-recording, so the prompt stays
        // visible.
        settings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppSettings.HotKey) && !Recording)
                Content = settings.HotKey.Display;
        };
    }

    private void Toggle(bool on)
    {
        Recording = on;
        Content = on ? "Type shortcut…" : _settings.HotKey.Display;
        BorderBrush = on ? Kit.Brush("Accent") : Kit.Brush("Border");
        BorderThickness = new Thickness(on ? 2 : 1);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (!Recording)
        {
            base.OnPreviewKeyDown(e);
            return;
        }
        // Marking the press handled keeps it from clicking the button or moving focus.
        e.Handled = true;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so Alt+P
        // arrives as System with SystemKey P.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key is Key.Escape) { Toggle(false); return; }
        // A lone modifier press keeps recording open until the main key arrives.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin) return;
        var modifiers = Keyboard.Modifiers;
        var hasWin = Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin);
        if ((modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) == 0 && !hasWin)
        { System.Media.SystemSounds.Beep.Play(); return; }   // global hotkeys need one
        // Alt adds 1, Ctrl 2, Shift 4, Win 8; Ctrl+Shift+P gives mask 0x6 with the virtual-key
        // code for P and the name "P".
        uint mask = 0;
        if ((modifiers & ModifierKeys.Alt) != 0) mask |= 0x1;
        if ((modifiers & ModifierKeys.Control) != 0) mask |= 0x2;
        if ((modifiers & ModifierKeys.Shift) != 0) mask |= 0x4;
        if (hasWin) mask |= 0x8;
        var vk = (uint)KeyInterop.VirtualKeyFromKey(key);
        // Digit keys are shown as "0" through "9" instead of the enum names D0 to D9; letters use
        // their enum name, and other keys use KeyConverter's text.
        var name = key is >= Key.D0 and <= Key.D9 ? ((char)('0' + (key - Key.D0))).ToString()
                 : key is >= Key.A and <= Key.Z ? key.ToString()
                 : new KeyConverter().ConvertToString(key) ?? key.ToString();
        // Assigning before Toggle(false) lets the restored label show the new combination.
        _settings.HotKey = new HotKeyCombo(mask, vk, name);
        Toggle(false);
    }
}

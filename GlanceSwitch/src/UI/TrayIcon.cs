using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GlanceSwitch.UI;

using GlanceSwitch.Platform;

/// <summary>One tray menu row. A null Title is a separator.</summary>
internal sealed record TrayItem(
    string Title, Action Action = null, bool Enabled = true, string Shortcut = null)
{
    public static readonly TrayItem Separator = new(null);
}

/// <summary>The tray (notification-area) icon and its menu. WinForms — WPF has no tray host.
/// The icon follows the taskbar's light/dark setting and is reloaded when the theme changes.</summary>
internal sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly Func<IReadOnlyList<TrayItem>> _items;

    public TrayIcon(Func<IReadOnlyList<TrayItem>> items)
    {
        _items = items;
        _menu.Font = new Font("Segoe UI", 9f);
        _menu.ShowImageMargin = false;
        _menu.Renderer = new ToolStripProfessionalRenderer(new MenuColors());
        // The menu is rebuilt on each opening so enabled states and titles reflect the moment it
        // opens.
        _menu.Opening += (_, e) => { Build(); e.Cancel = false; };   // live state on every open
        _icon = new NotifyIcon
        {
            ContextMenuStrip = _menu, Text = "Glance Switch", Visible = true,
        };
        // Left-click opens the menu too (a tray icon is expected to answer both buttons).
        _icon.MouseUp += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            // NotifyIcon exposes no public way to show its menu; the non-public method is called
            // by reflection, and the null-conditional makes left-click do nothing if the method is
            // not found.
            typeof(NotifyIcon).GetMethod("ShowContextMenu",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.Invoke(_icon, null);
        };
        // SystemEvents holds a static reference to this handler; Dispose must remove it or the
        // icon stays alive.
        SystemEvents.UserPreferenceChanged += OnThemeChanged;
        SetGlyph(TrayGlyph.Tracking, "Glance Switch");
    }

    private void OnThemeChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // Theme switches arrive under these categories; other preference changes leave the icon
        // alone.
        if (e.Category is UserPreferenceCategory.General or UserPreferenceCategory.VisualStyle)
            SetGlyph(_glyph, _icon.Text, force: true);
    }

    private TrayGlyph _glyph;
    private readonly ContextMenuStrip _menu = new();

    /// <summary>A bare colour table: white chrome, washed accent rows and a hairline edge.</summary>
    private sealed class MenuColors : ProfessionalColorTable
    {
        private static readonly Color Accent = Color.FromArgb(226, 241, 233);
        public override Color MenuItemSelected => Accent;
        public override Color MenuItemBorder => Accent;
        public override Color ToolStripDropDownBackground => Color.White;
        public override Color MenuBorder => Color.FromArgb(228, 223, 215);
        public override Color SeparatorDark => Color.FromArgb(228, 223, 215);
        public override Color SeparatorLight => Color.White;
    }

    /// <summary>Sets the tooltip and, when the glyph changes or a reload is forced, the icon.</summary>
    public void SetGlyph(TrayGlyph glyph, string tooltip, bool force = false)
    {
        // Text over 127 characters is cut to 124 plus an ellipsis, so it stays within the tooltip
        // limit.
        tooltip = tooltip.Length > 127 ? tooltip[..124] + "…" : tooltip;   // NOTIFYICONDATA's cap
        if (_icon.Text != tooltip)
            _icon.Text = tooltip;
        // Skips reloading the resource when nothing visible changed; force bypasses this for theme
        // changes.
        if (glyph == _glyph && !force && _icon.Icon != null) return;
        _glyph = glyph;
        // Window chrome follows the app; the taskbar follows its own light/dark setting.
        var suffix = SystemTheme.TaskbarIsLight ? "light" : "dark";
        var name = $"Tray.{glyph.ToString().ToLowerInvariant()}-{suffix}.ico";
        using var stream = typeof(TrayIcon).Assembly.GetManifestResourceStream(name);
        // A missing resource keeps the current icon rather than clearing it.
        if (stream == null) return;
        var previous = _icon.Icon;
        // The new icon is set before the old one is disposed so the tray never holds a disposed
        // handle.
        _icon.Icon = new Icon(stream, SystemInformation.SmallIconSize);
        previous?.Dispose();
    }

    private void Build()
    {
        _menu.Items.Clear();
        foreach (var item in _items())
        {
            if (item.Title == null) { _menu.Items.Add(new ToolStripSeparator()); continue; }
            var row = new ToolStripMenuItem(item.Title)
            {
                Enabled = item.Enabled && item.Action != null,
            };
            if (item.Shortcut != null) row.ShortcutKeyDisplayString = item.Shortcut;
            if (item.Action is { } action)
                row.Click += (_, _) => action();
            // A disabled row with no action is styled as a section header in a muted colour.
            if (item.Action == null && !item.Enabled)     // section header
                row.ForeColor = Color.FromArgb(95, 90, 82);
            _menu.Items.Add(row);
        }
    }

    public void Dispose()
    {
        SystemEvents.UserPreferenceChanged -= OnThemeChanged;
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
    }
}

namespace GlanceSwitch.UI;

/// <summary>What the tray icon's status glyph shows.</summary>
internal enum TrayGlyph
{
    /// <summary>Green: tracking.</summary>
    Tracking,
    /// <summary>Grey: paused.</summary>
    Paused,
    /// <summary>Amber: idle / something needs attention.</summary>
    Attention,
}

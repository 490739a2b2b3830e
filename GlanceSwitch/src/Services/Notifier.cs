using System.Globalization;
using Microsoft.Toolkit.Uwp.Notifications;

namespace GlanceSwitch.Services;

using GlanceSwitch.Platform;

/// <summary>Windows toast notifications via the Community Toolkit. Tagged so a recurring notice
/// replaces its own notification instead of stacking; activation reports the toast's action.</summary>
internal sealed class Notifier
{
    public event Action<NotificationAction> Activated;

    public Notifier()
    {
        try
        {
            ToastNotificationManagerCompat.OnActivated += args =>
            {
                // An activation without a recognised action falls back to opening settings.
                var parsed = ToastArguments.Parse(args.Argument);
                if (parsed.TryGetValue("action", out var raw) && Enum.TryParse(raw, out NotificationAction action))
                    Activated?.Invoke(action);
                else
                    Activated?.Invoke(NotificationAction.OpenSettings);
            };
        }
        catch (Exception error) { AppLog.Write("notifications unavailable: " + error.Message); }
    }

    public void Show(string tag, string title, string body,
        string buttonTitle = null, NotificationAction? action = null)
    {
        try
        {
            var builder = new ToastContentBuilder()
                .AddArgument("action", (action ?? NotificationAction.OpenSettings).ToString())
                .AddText(title)
                .AddText(body);
            // The button appears only when both a title and an action are given.
            if (buttonTitle is not null && action is { } fix)
                builder.AddButton(new ToastButton()
                    .SetContent(buttonTitle)
                    .AddArgument("action", fix.ToString()));
            // Tag and group let a later toast with the same tag replace this one.
            builder.Show(toast => { toast.Tag = SafeTag(tag); toast.Group = "gs"; });
        }
        catch (Exception error) { AppLog.Write($"notification failed ({tag}): {error}"); }
    }

    /// <summary>Toast tags are kept to letters and digits: a short, clean tag passes as it is;
    /// anything else keeps a short readable prefix plus an FNV-1a hash of the original, so
    /// distinct tags stay distinct.</summary>
    internal static string SafeTag(string tag)
    {
        var head = new string(tag.Where(char.IsLetterOrDigit).ToArray());
        // Returns the tag unchanged only if it was already letters and digits and at most 16 long.
        if (head.Length <= 16 && head.Length == tag.Length) return head;
        // FNV-1a 32-bit offset basis and prime; the hash covers the full original tag.
        uint hash = 2166136261;
        foreach (var c in tag) hash = unchecked((hash ^ c) * 16777619);
        // At most 8 prefix characters plus 8 hex digits, so the result is at most 16 characters.
        return (head.Length > 8 ? head[..8] : head) + hash.ToString("x8", CultureInfo.InvariantCulture);
    }

    public static void Uninstall()
    {
        try { ToastNotificationManagerCompat.Uninstall(); }
        catch (Exception error) { AppLog.Write("notification uninstall failed: " + error.Message); }
    }
}

/*
 * Supplies window icons from one cached icon. That icon is loaded once, trying the embedded
 * resource first, then the icon associated with the running executable, then the stock application
 * icon.
 */
using System.Drawing;
using System.Reflection;

namespace Jalvirio.UI;

internal static class AppWindowIcon
{
    private const string ResourceName = "Jalvirio.UI.assets.icons.app.ico";

    private static Icon? shared;

    public static Icon CreateWindowIcon()
    {
        shared ??= Load();
        // Callers each get a clone, so disposing their copy leaves the cached icon usable.
        return (Icon)shared.Clone();
    }

    public static bool HasEmbeddedIcon()
    {
        return Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName) is not null;
    }

    private static Icon Load()
    {
        using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
        if (stream is not null)
        {
            return new Icon(stream);
        }

        // ProcessPath can be null or blank, in which case the executable step is skipped.
        string? processPath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(processPath))
        {
            Icon? associatedIcon = Icon.ExtractAssociatedIcon(processPath);
            if (associatedIcon is not null)
            {
                return associatedIcon;
            }
        }

        return (Icon)SystemIcons.Application.Clone();
    }
}

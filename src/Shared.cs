namespace Jalvirio.Shared;

internal static class TrayMenuState
{
    /// <summary>
    /// "Name (host)"; either part alone when the other is blank.
    /// </summary>
    public static string BuildCurrentServerText(string name, string host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return name.Trim();
        }

        return string.IsNullOrWhiteSpace(name) ? host.Trim() : $"{name.Trim()} ({host.Trim()})";
    }
}

/// <summary>
/// Client of the service's command channel; the settings window creates it and sends nothing
/// through it.
/// </summary>
internal sealed class ServiceCommandClient
{
}

namespace Jalvirio.UI;

internal static class TrayApplicationContext
{
    /// <summary>
    /// The service answers a server that it cannot reach by key with this code; the caller then
    /// asks for the password.
    /// </summary>
    public static bool IsPasswordRequiredPreparationResponse(ControlResponse response)
    {
        return !response.Success && response.Code == ControlResponseCodes.ServerPasswordRequired;
    }
}

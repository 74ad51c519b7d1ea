/*
 * String codes for control responses; Unknown is the empty string, unlike the named codes.
 */
namespace Jalvirio.UI;

static class ControlResponseCodes
{
	public const string Ok = "Ok";
	public const string Unknown = "";
	public const string ServerPasswordRequired = "ServerPasswordRequired";
	public const string ServerAuthenticationFailed = "ServerAuthenticationFailed";
}

/*
 * Compile-time constants naming the product, its displayed version, the Windows service, the local
 * named pipes for control and state, and the server and client binary names.
 */
namespace Jalvirio.UI;


/// <summary>
/// Версия приложения.
/// </summary>
static class AppVersion
{
	public const string ProductName = "Jalvirio";
	public const string Display = "0.1.65";
	public const string FamilyDisplay = "0.1";
	public const string Suffix = "01";

	public const string ControlServiceName = "Jalvirio";
	/// <summary>
	/// The version is written out literally here, so it must change together with Display.
	/// </summary>
	public const string ControlServiceDisplayName = "Jalvirio 0.1.65 Service";
	public const string ControlPipeShortName = "JalvirioControl";
	/// <summary>
	/// Each full pipe name is its short name under the local Windows named-pipe prefix.
	/// </summary>
	public const string ControlPipeName = @"\\.\pipe\JalvirioControl";
	public const string StatePipeShortName = "JalvirioState";
	public const string StatePipeName = @"\\.\pipe\JalvirioState";
	public const string ServerCommand = "/usr/local/bin/jalvirio-server-01";
	public const string ServerBinaryName = "jalvirio-server-01-linux-amd64";
	public const string ClientServiceBinaryName = "jalvirio-client-service-01-65.exe";
	public const string WintunAdapterGuid = "beb51e58-7eb4-5e2b-954a-ea46527986d8";
}

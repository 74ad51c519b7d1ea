/*
 * Compile-time constants marking this build as the client edition, with its directory name.
 */
namespace Jalvirio.UI;

static class BuildEdition
{
	public const bool IsClient = true;
	public const string DirectoryName = "Client";
}

namespace Jalvirio.UI;

/// <summary>
/// Интерфейс для контролов, которые могут применять тему палитры.
/// </summary>
internal interface IThemedControl
{
	/// <summary>
	/// Apply theme palette.
	/// </summary>
	void ApplyTheme(UiThemePalette palette);
}

namespace Jalvirio.UI;

/// <summary>
/// Типы тем UI.
/// </summary>
internal enum UiThemeKind
{
	/// <summary>
	/// Светлая тема (по умолчанию).
	/// </summary>
	Light,

	/// <summary>
	/// Тёмная тема.
	/// </summary>
	Dark
}

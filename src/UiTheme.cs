namespace Jalvirio.UI;

/// <summary>
/// Цвета одной темы UI. Каждый контрол читает из палитры только свои поля.
/// </summary>
internal sealed class UiThemePalette
{
    public UiThemeKind Kind { get; init; }
    public Color WindowBack { get; init; }
    public Color PanelBack { get; init; }
    public Color Text { get; init; }
    public Color DisabledText { get; init; }
    public Color MutedText { get; init; }
    public Color FieldBack { get; init; }
    public Color DisabledFieldBack { get; init; }
    public Color TableBack { get; init; }
    public Color DisabledTableBack { get; init; }
    public Color TableHeaderBack { get; init; }
    public Color GridLine { get; init; }
    public Color Border { get; init; }
    public Color SelectionBack { get; init; }
    public Color HoverBack { get; init; }
}

/// <summary>
/// Светлая и тёмная палитры; Get выбирает палитру по виду темы.
/// </summary>
internal static class UiThemes
{
    public static readonly UiThemePalette Light = new()
    {
        Kind = UiThemeKind.Light,
        WindowBack = Color.FromArgb(243, 243, 243),
        PanelBack = Color.FromArgb(250, 250, 250),
        Text = Color.FromArgb(32, 32, 32),
        DisabledText = Color.FromArgb(150, 150, 150),
        MutedText = Color.FromArgb(120, 120, 120),
        FieldBack = Color.White,
        DisabledFieldBack = Color.FromArgb(238, 238, 238),
        TableBack = Color.White,
        DisabledTableBack = Color.FromArgb(242, 242, 242),
        TableHeaderBack = Color.FromArgb(236, 236, 236),
        GridLine = Color.FromArgb(222, 222, 222),
        Border = Color.FromArgb(190, 190, 190),
        SelectionBack = Color.FromArgb(0, 103, 192),
        HoverBack = Color.FromArgb(229, 241, 251)
    };

    public static readonly UiThemePalette Dark = new()
    {
        Kind = UiThemeKind.Dark,
        WindowBack = Color.FromArgb(32, 32, 32),
        PanelBack = Color.FromArgb(43, 43, 43),
        Text = Color.FromArgb(235, 235, 235),
        DisabledText = Color.FromArgb(120, 120, 120),
        MutedText = Color.FromArgb(150, 150, 150),
        FieldBack = Color.FromArgb(56, 56, 56),
        DisabledFieldBack = Color.FromArgb(45, 45, 45),
        TableBack = Color.FromArgb(38, 38, 38),
        DisabledTableBack = Color.FromArgb(48, 48, 48),
        TableHeaderBack = Color.FromArgb(52, 52, 52),
        GridLine = Color.FromArgb(64, 64, 64),
        Border = Color.FromArgb(90, 90, 90),
        SelectionBack = Color.FromArgb(0, 95, 184),
        HoverBack = Color.FromArgb(62, 62, 66)
    };

    public static UiThemePalette Get(UiThemeKind kind)
    {
        return kind == UiThemeKind.Dark ? Dark : Light;
    }
}

namespace Jalvirio.UI;

// SKELETON: to be written.
internal sealed class ServerListItem
{
    public int Id { get; init; }
    public string DisplayName => throw new NotImplementedException();
    public IReadOnlyList<string> Values { get; init; } = [];
    public bool IsPrepared { get; init; }
    public static ServerListItem? FromRow(ControlTableRow row) => throw new NotImplementedException();
    public ServerInfo ToServerInfo() => throw new NotImplementedException();
}

internal sealed class ServerEditForm : ThemedForm
{
    public ServerEditForm(ServerInfo? server, UiThemePalette palette) { }
    public ServerInfo Server => throw new NotImplementedException();
}

internal sealed class PasswordPromptForm : ThemedForm
{
    public PasswordPromptForm(string displayName, UiThemePalette palette) { }
    public string Password => throw new NotImplementedException();
}

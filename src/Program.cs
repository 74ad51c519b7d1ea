namespace Jalvirio.UI;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new SettingsForm(new ControlPipeClient(ControlPipeClient.DefaultPipeName)));
    }
}

using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Jalvirio.UI.Tests;

/// <summary>
/// Runs test bodies on a thread of their own with a Windows Forms message loop, the way the
/// program runs its window, and answers the modal dialogs that the code under test opens.
/// </summary>
internal static class Ui
{
    /// <summary>
    /// Preferences and logs of the test run go to a folder of its own, never to the user's.
    /// </summary>
    [ModuleInitializer]
    internal static void IsolateUserData()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "jalvirio-tests-" + Process.GetCurrentProcess().Id));
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Environment.GetEnvironmentVariable("XDG_DATA_HOME"));
    }

    private static readonly Lazy<SynchronizationContext> UiContext = new(StartUiThread);

    /// <summary>
    /// Mono's Windows Forms keeps one message loop working per process, so every test body runs
    /// on the same UI thread, one after another; the forms a body leaves open are closed after it.
    /// </summary>
    public static void Run(Func<Task> body, int timeoutSeconds = 90)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        UiContext.Value.Post(async _ =>
        {
            try
            {
                await body();
            }
            catch (Exception exception)
            {
                failure = exception;
            }
            finally
            {
                // Closing, not only disposing, lets each window run its FormClosed clean-up
                // (timers, message filters) before the next test.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    form.Close();
                    form.Dispose();
                }

                done.Set();
            }
        }, null);
        if (!done.Wait(TimeSpan.FromSeconds(timeoutSeconds)))
        {
            throw new TimeoutException("UI test did not finish in time.");
        }

        if (failure is not null)
        {
            throw new Exception("UI test failed: " + failure.Message, failure);
        }
    }

    private static SynchronizationContext StartUiThread()
    {
        SynchronizationContext? context = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            ready.Set();
            Application.Run(new ApplicationContext());
        })
        {
            IsBackground = true
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return context!;
    }

    /// <summary>
    /// Waits, with the message loop running, until the condition holds.
    /// </summary>
    public static async Task WaitFor(Func<bool> condition, string what, int timeoutSeconds = 20)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed > TimeSpan.FromSeconds(timeoutSeconds))
            {
                throw new TimeoutException("Timed out waiting for: " + what);
            }

            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Starts watching for the next modal dialog of type T and hands it to answer once it shows;
    /// answer closes it, for example by clicking a button. The returned task completes with the
    /// text that the dialog showed.
    /// </summary>
    public static Task<string> OnNextDialog<T>(Action<T> answer) where T : Form
    {
        var known = new HashSet<Form>(Application.OpenForms.Cast<Form>());
        var result = new TaskCompletionSource<string>();
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            T? dialog = Application.OpenForms.Cast<Form>().OfType<T>().FirstOrDefault(form => !known.Contains(form) && form.Visible);
            if (dialog is null)
            {
                return;
            }

            timer.Stop();
            timer.Dispose();
            string text = string.Join("\n", AllControls(dialog).OfType<Label>().Select(label => label.Text));
            answer(dialog);
            result.TrySetResult(text);
        };
        timer.Start();
        return result.Task;
    }

    /// <summary>
    /// Answers the next message box with the button that has this caption ("OK", "Да", "Нет").
    /// </summary>
    public static Task<string> AnswerMessageBox(string buttonText)
    {
        return OnNextDialog<Form>(dialog => ClickButton(dialog, buttonText));
    }

    public static void ClickButton(Control root, string text)
    {
        AllControls(root).OfType<Button>().First(button => button.Text == text).PerformClick();
    }

    public static IEnumerable<Control> AllControls(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (Control nested in AllControls(child))
            {
                yield return nested;
            }
        }
    }

    public static T Find<T>(Control root, Func<T, bool> match) where T : Control
    {
        return AllControls(root).OfType<T>().First(match);
    }
}

/// <summary>
/// The control service stand-in from stubs/ControlService, started on a pipe of its own for each
/// test, from its data file.
/// </summary>
internal sealed class StandInService : IDisposable
{
    private readonly Process process;

    private StandInService(string pipeName, Process process)
    {
        PipeName = pipeName;
        this.process = process;
    }

    public string PipeName { get; }

    public ControlPipeClient Client() => new(PipeName);

    public static StandInService Start()
    {
        string pipeName = "JalvirioTest" + Guid.NewGuid().ToString("N").Substring(0, 12);
        string program = Path.Combine(RepositoryRoot(), "stubs", "ControlService", "bin", "Release", "net10.0", "ControlService.dll");
        if (!File.Exists(program))
        {
            throw new FileNotFoundException("Build the service stand-in first: dotnet build -c Release stubs/ControlService", program);
        }

        var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{program}\" --pipe {pipeName}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        var service = new StandInService(pipeName, process);
        Task<string?> ready = process.StandardOutput.ReadLineAsync();
        if (!ready.Wait(TimeSpan.FromSeconds(30)) || ready.Result != "ready")
        {
            service.Dispose();
            throw new InvalidOperationException("The service stand-in did not start.");
        }

        return service;
    }

    public void Dispose()
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill();
            }
        }
        catch (InvalidOperationException)
        {
        }

        process.Dispose();
        // A killed stand-in leaves its pipe's socket file behind.
        File.Delete(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + PipeName));
    }

    private static string RepositoryRoot([CallerFilePath] string sourcePath = "")
    {
        string? directory = AppDomain.CurrentDomain.BaseDirectory;
        while (directory is not null && !Directory.Exists(Path.Combine(directory, "stubs")))
        {
            directory = Path.GetDirectoryName(directory);
        }

        return directory ?? Path.GetFullPath(Path.Combine(Path.GetDirectoryName(sourcePath)!, "..", ".."));
    }
}

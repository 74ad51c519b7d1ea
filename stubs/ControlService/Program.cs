// Stand-in for the Jalvirio control service, for running the settings client on Linux. The real
// service prepares remote servers, runs the tunnel and checks the licence; this program does none
// of that. It answers the control pipe from in-memory state loaded from a data file.
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;

namespace Jalvirio.ControlServiceStub;

internal static class Program
{
    private static readonly UTF8Encoding Utf8 = new(false);

    public static async Task<int> Main(string[] args)
    {
        string pipeName = "JalvirioControl";
        string dataPath = Path.Combine(AppContext.BaseDirectory, "data.json");
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--pipe" && i + 1 < args.Length)
            {
                pipeName = args[++i];
            }
            else if (args[i] == "--data" && i + 1 < args.Length)
            {
                dataPath = Path.GetFullPath(args[++i]);
            }
            else
            {
                Console.Error.WriteLine("usage: Jalvirio.ControlServiceStub [--pipe NAME] [--data PATH]");
                return 2;
            }
        }

        ControlState state;
        try
        {
            state = ControlState.Load(dataPath);
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine($"cannot load data file {dataPath}: {exception.Message}");
            return 1;
        }

        // The constructor already listens (on Linux the socket /tmp/CoreFxPipe_NAME exists now), so
        // scripts waiting for "ready" can connect straight away.
        NamedPipeServerStream listening = CreateInstance(pipeName);
        // Closing the waiting instance on Ctrl+C or kill removes the socket file, so a later script
        // does not find a stale one. .NET 10 runs no exit handlers on SIGTERM, hence the signals.
        using var onTerminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => listening.Dispose());
        using var onInterrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, _ => listening.Dispose());
        Console.Error.WriteLine($"serving pipe \"{pipeName}\" with data {dataPath}");
        Console.Out.WriteLine("ready");
        Console.Out.Flush();
        while (true)
        {
            try
            {
                await listening.WaitForConnectionAsync();
            }
            catch (IOException exception)
            {
                Console.Error.WriteLine($"accept failed: {exception.Message}");
                NamedPipeServerStream broken = listening;
                listening = CreateInstance(pipeName);
                await broken.DisposeAsync();
                continue;
            }

            // The next instance is made before the connected one is answered and closed: on Linux
            // the last instance closing removes the socket, and a client connecting just then
            // would be reset.
            NamedPipeServerStream connected = listening;
            listening = CreateInstance(pipeName);
            _ = Task.Run(() => ServeAsync(connected, state));
        }
    }

    // Several instances share the name, so a new connection is accepted while earlier ones are
    // still being answered.
    private static NamedPipeServerStream CreateInstance(string pipeName) =>
        new(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    // One request line, one reply line, then the connection is closed, as ControlPipeClient expects.
    private static async Task ServeAsync(NamedPipeServerStream pipe, ControlState state)
    {
        await using (pipe)
        {
            try
            {
                // A client that connects and never sends a line must not hold its instance forever.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                using var reader = new StreamReader(pipe, Utf8, detectEncodingFromByteOrderMarks: true, bufferSize: 4096, leaveOpen: true);
                string? line = await reader.ReadLineAsync(timeout.Token);
                if (line is null)
                {
                    return;
                }

                byte[] reply = Utf8.GetBytes(state.Handle(line) + "\n");
                await pipe.WriteAsync(reply, timeout.Token);
                await pipe.FlushAsync(timeout.Token);
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException)
            {
                Console.Error.WriteLine($"connection dropped: {exception.Message}");
            }
        }
    }
}

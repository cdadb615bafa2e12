using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace mimeNo.Core.Helpers;

/// <summary>
/// One agent per Windows session: a named mutex held for the life of the process. A second
/// launch connects to the first instance's named pipe; the connection itself is the signal
/// "surface your window".
/// </summary>
public static class SingleInstance
{
    private const string MutexName = @"Local\daldaRel-agent-single-instance";
    private const string PipeName = "daldaRel-agent-activate";

    private static Mutex? _mutex;   // held (never released) until the process exits

    /// <summary>True when this is the only running instance (the mutex is now held).</summary>
    public static bool TryAcquire()
    {
        try
        {
            var mutex = new Mutex(initiallyOwned: true, MutexName, out bool createdNew);
            if (!createdNew)
            {
                mutex.Dispose();
                return false;
            }
            _mutex = mutex;
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // The mutex exists but an elevated instance owns it: that instance is the running agent.
            return false;
        }
        catch (Exception ex)
        {
            // Without a mutex there is no way to tell; starting beats refusing to start.
            AgentLogger.Warn("Single-instance mutex unavailable: " + ex.Message);
            return true;
        }
    }

    /// <summary>Asks the running instance to bring its window to the front.</summary>
    public static void SignalExisting()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.In);
            client.Connect(2000);
        }
        catch (Exception ex)
        {
            AgentLogger.Debug("Second-launch signal not delivered: " + ex.Message);
        }
    }

    /// <summary>Runs <paramref name="onSignal"/> (on a pool thread) for every later launch.</summary>
    public static void StartListener(Action onSignal)
    {
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    // CurrentUserOnly: only this account's launches may connect.
                    using var server = new NamedPipeServerStream(PipeName, PipeDirection.Out, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    await server.WaitForConnectionAsync().ConfigureAwait(false);
                    try { onSignal(); }
                    catch (Exception ex) { AgentLogger.Warn("Second-launch handler failed: " + ex.Message); }
                }
                catch (Exception ex)
                {
                    AgentLogger.Debug("Single-instance listener: " + ex.Message);
                    await Task.Delay(1000).ConfigureAwait(false);
                }
            }
        });
    }
}

using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace ToolsCommon;

/// <summary>
/// Initializes adapters by starting the host console application and feeding it "init" commands through its standard input.
/// </summary>
public static class AdapterInitializer
{
    // Delay used to wait for the host console to consume each batch of commands
    public const int DefaultCommandDelayMilliseconds = 500;
    /// <summary>
    /// Upper bound for the final WaitForExit after the console has been killed; exceeding it only
    /// means the wait returns early.
    /// </summary>
    public const int DefaultProcessTimeoutMilliseconds = 5000;

    // Budget for the host console to accept any single standard input write -- generous enough to
    // absorb a loaded host, yet bounded so a console that never reads input cannot hang the tool
    public const int DefaultCommandTimeoutMilliseconds = 30000;

    // Commands issued between flushes
    private const int CommandsPerFlush = 20;

    /// <summary>
    /// 50 polls of 100 ms give the console about 5 seconds to print a line containing "connected"
    /// before commands are skipped.
    /// </summary>
    private const int ConnectPollMilliseconds = 100;
    private const int ConnectPollAttempts = 50;

    /// <summary>
    /// Returns true only when a connection was seen and every init command was written and flushed;
    /// a missing console or start failure returns false, and an empty list returns true without
    /// starting anything.
    /// </summary>
    public static bool InitializeAdapters(
        string consolePath,
        string hostService,
        IReadOnlyCollection<string> adapterNames,
        int commandDelayMilliseconds = DefaultCommandDelayMilliseconds,
        int processTimeoutMilliseconds = DefaultProcessTimeoutMilliseconds,
        IReadOnlyCollection<string>? outputKeywords = null,
        int commandTimeoutMilliseconds = DefaultCommandTimeoutMilliseconds)
    {
        if (string.IsNullOrWhiteSpace(consolePath) || !File.Exists(consolePath))
        {
            Console.WriteLine($"     WARNING: host console application \"{consolePath}\" not found. Skipping adapter initialization.");
            Console.WriteLine("              Adapters will keep running their previous configuration until they are initialized.");
            return false;
        }

        if (adapterNames.Count == 0)
        {
            Console.WriteLine("    No adapters require initialization.");
            return true;
        }

        Console.WriteLine();
        Console.WriteLine($"Initializing {adapterNames.Count:N0} adapters...");

        ProcessStartInfo startInfo = new()
        {
            FileName = consolePath,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
            // The host console resolves its configuration (historian id, metadata connection) relative to its own folder
            WorkingDirectory = Path.GetDirectoryName(consolePath) ?? Environment.CurrentDirectory
        };

        try
        {
            using Process? process = Process.Start(startInfo);
            if (process is null)
            {
                Console.WriteLine($"       ERROR: Failed to start \"{consolePath}\", check the path and permissions.");
                return false;
            }

            ConsoleSession session = new(outputKeywords);
            // Both pipes are drained on background threads so a full output or error buffer cannot
            // block the console, and the threads cannot keep the tool alive.
            Thread outputThread = new(() => session.ReadOutput(process.StandardOutput, Console.Out)) { IsBackground = true };
            Thread errorThread = new(() => session.ReadOutput(process.StandardError, Console.Error)) { IsBackground = true };
            outputThread.Start();
            errorThread.Start();

            Console.WriteLine($"Waiting for connection to {hostService}...");

            // Ends as soon as a reader thread sets the connected flag, so a fast console is not
            // held for the full wait.
            for (int i = 0; !session.Connected && i < ConnectPollAttempts; i++)
                Thread.Sleep(ConnectPollMilliseconds);

            bool connected = session.Connected;
            bool allSubmitted = false;

            if (connected)
            {
                int submittedCount = 0;
                bool consoleStoppedResponding = false;

                foreach (string adapterName in adapterNames)
                {
                    Console.WriteLine();
                    Console.WriteLine($"    Initializing adapter: {adapterName}...");
                    Console.WriteLine();

                    if (!session.TryWriteCommand(process, $"init {adapterName}", commandTimeoutMilliseconds, adapterName))
                    {
                        consoleStoppedResponding = true;
                        break;
                    }

                    submittedCount++;

                    // Flushes every 20 commands, e.g. 45 adapters give flushes after 20 and 40
                    // plus a final flush for the last 5.
                    if (submittedCount % CommandsPerFlush != 0)
                        continue;

                    if (!session.TryFlushCommands(process, commandTimeoutMilliseconds, adapterName))
                    {
                        consoleStoppedResponding = true;
                        break;
                    }

                    Thread.Sleep(commandDelayMilliseconds);
                }

                // Flush any remaining partial batch
                if (!consoleStoppedResponding && submittedCount % CommandsPerFlush != 0)
                {
                    // Runs only when the count is not a multiple of 20, since an exact multiple
                    // was already flushed inside the loop.
                    consoleStoppedResponding = !session.TryFlushCommands(process, commandTimeoutMilliseconds, "final batch");

                    if (!consoleStoppedResponding)
                        Thread.Sleep(commandDelayMilliseconds);
                }

                allSubmitted = !consoleStoppedResponding;

                Console.WriteLine();

                if (allSubmitted)
                {
                    Console.WriteLine($"Initialized {adapterNames.Count:N0} adapters.");
                }
                else
                {
                    Console.WriteLine($"Initialized {submittedCount:N0} of {adapterNames.Count:N0} adapters before the console stopped accepting commands.");
                }
            }
            else
            {
                Console.WriteLine($"WARNING: Never detected connection to {hostService}, adapter initializations may not have succeeded.");
            }

            // A failed write leaves a detached task holding the input lock, so closing input here
            // would block; the process is killed instead.
            if (connected && !allSubmitted)
            {
                Console.WriteLine("    Skipping standard input close -- console is not consuming input; terminating it instead.");
            }
            else
            {
                // Tell the host console we are finished. A blocked close indicates the console has stopped
                // consuming input, which is handled by terminating the process below.
                session.TryCloseInput(process, commandTimeoutMilliseconds);
            }

            try
            {
                // Kills the whole process tree even after a clean close, because the console does
                // not necessarily exit on end of input.
                process.Kill(true);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"    WARNING: Failed to terminate host console application: {ex.Message}");
            }

            process.WaitForExit(processTimeoutMilliseconds);

            // Give the output/error readers a bounded chance to finish, then close the redirected pipes
            outputThread.Join(1000);
            errorThread.Join(1000);

            // Closing the pipes after the bounded joins unblocks any reader still waiting in
            // ReadLine.
            process.StandardOutput.Close();
            process.StandardError.Close();

            Console.WriteLine();

            return connected && allSubmitted;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"       ERROR: Failed to initialize adapters: {ex.Message}");
            Console.WriteLine();
            return false;
        }
    }

    // Before the connection is detected, echo only lines mentioning a connection or matching one of the
    // output keywords. Once connected, the remaining output is drained without being echoed.
    private sealed class ConsoleSession(IReadOnlyCollection<string>? outputKeywords)
    {
        private readonly IReadOnlyCollection<string>? m_outputKeywords = outputKeywords;
        private readonly Lock m_ioLock = new();
        /// <summary>
        /// Volatile because it is set by a reader thread and polled by the main thread without the
        /// lock.
        /// </summary>
        private volatile bool m_connected;

        public bool Connected =>
            m_connected;

        // Reads output from the pipe, mirroring relevant lines into the given destination
        public void ReadOutput(StreamReader pipe, TextWriter output)
        {
            try
            {
                while (pipe.ReadLine() is { } line)
                {
                    // After connection the pipe is still read, so the console never blocks on a
                    // full buffer, but nothing more is echoed.
                    if (m_connected)
                        continue;

                    string normalizedLine = line.Trim().ToLowerInvariant();

                    // Keywords are matched against the trimmed, lower-cased line, so they need to
                    // be given in lower case to match.
                    if (!normalizedLine.Contains("connect") && m_outputKeywords?.Any(keyword => normalizedLine.Contains(keyword)) != true)
                        continue;

                    // The lock keeps echoed lines from the two readers and the command writes from
                    // interleaving.
                    using (m_ioLock.EnterScope())
                    {
                        output.WriteLine($"        {line}");
                        output.Flush();
                    }

                    // Any echoed line containing "connected" sets the flag, including one that
                    // only matched a keyword, unless it reports a disconnection.
                    if (normalizedLine.Contains("connected") && !normalizedLine.Contains("disconnected") && !normalizedLine.Contains("not connected"))
                        m_connected = true;
                }
            }
            catch
            {
                // Redirected pipe closed while host is still running - there is nothing else to watch
            }
        }

        public bool TryWriteCommand(Process process, string command, int timeoutMilliseconds, string context) =>
            TryRunBounded(() =>
            {
                using (m_ioLock.EnterScope())
                {
                    process.StandardInput.WriteLine(command);
                }
                
            }, timeoutMilliseconds, "send a command", context);

        public bool TryFlushCommands(Process process, int timeoutMilliseconds, string context) =>
            TryRunBounded(() =>
            {
                using (m_ioLock.EnterScope())
                {
                    process.StandardInput.Flush();
                }
                
            }, timeoutMilliseconds, "flush commands", context);

        public bool TryCloseInput(Process process, int timeoutMilliseconds) =>
            TryRunBounded(() =>
            {
                using (m_ioLock.EnterScope())
                {
                    process.StandardInput.Close();
                }

                
            }, timeoutMilliseconds, "close standard input", "shutdown");

        private static bool TryRunBounded(Action action, int timeoutMilliseconds, string operation, string context)
        {
            // The action runs on a pool thread so a blocked pipe write can be abandoned after the
            // timeout; a task still running at timeout is never cancelled.
            Task task = Task.Run(action);

            try
            {
                if (task.Wait(timeoutMilliseconds))
                    return true;
            }
            catch (AggregateException ex)
            {
                // A failure thrown by the write, such as a broken pipe after the console exits,
                // arrives here wrapped and is reported as a failure rather than a stall.
                Console.WriteLine($"    WARNING: Failed to {operation} at \"{context}\": {ex.InnerException?.Message ?? ex.Message}");
                return false;
            }

            // Detached task remains blocked on the stalled write, no recovery possible
            Console.WriteLine();
            Console.WriteLine($"    WARNING: Host console stopped accepting input at \"{context}\" -- gave up waiting to {operation} after {timeoutMilliseconds:N0} ms.");
            Console.WriteLine("             Remaining adapters keep their previous configuration until they are initialized.");
            Console.WriteLine();

            return false;
        }
    }
}

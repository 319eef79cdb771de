using System.Diagnostics;

namespace DNP3ConfigLoader;

/// <summary>
/// Provides functionality to initialize adapters by communicating with the host console application via input and output redirection.
/// </summary>
public static class AdapterInitializer
{
    /// <summary>
    /// Initializes adapters based on the provided process parameters.
    /// </summary>
    /// <param name="processParams">The parameters and settings for processing.</param>
    public static void InitializeAdapters(ProcessParameters processParams)
    {
        // A missing or blank console path is a soft skip, so the rest of the run still completes
        // without adapter initialization.
        if (string.IsNullOrWhiteSpace(processParams.Settings.ConsolePath) || !File.Exists(processParams.Settings.ConsolePath))
        {
            Console.WriteLine($"     WARNING: host console application not found. Skipping adapter initialization.");
            return;
        }

        // All unique acronyms across device subscribers
        HashSet<string> acronyms = [.. processParams.ProcessedAcronyms];

        // Add any maintained filter adapter names
        foreach (string adapterName in DeviceCSVProcessor.SingletonFilterAdapterNames)
        {
            // Only maintained filter adapters that are also configured as custom get an init
            // command; the others are left alone.
            if (!processParams.CustomFilterAdapterByName.ContainsKey(adapterName))
                continue;

            // This maintained filter adapter name is set to be a "custom" version on the system
            acronyms.Add(adapterName);
        }

        Console.WriteLine();
        Console.WriteLine($"Initializing adapters...");

        // All three streams are redirected with shell execute off, which .NET requires; the
        // working directory follows the console so it resolves its own relative files.
        ProcessStartInfo startInfo = new()
        {
            FileName = processParams.Settings.ConsolePath,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(processParams.Settings.ConsolePath) ?? Environment.CurrentDirectory
        };

        try
        {
            using Process? process = Process.Start(startInfo);

            if (process is null)
            {
                Console.WriteLine($"       ERROR: Failed to start \"{processParams.Settings.ConsolePath}\", check the path and permissions.");
                return;
            }

            // Read the console's output and error streams until the "connected" message is sent from the host service.

            bool connected = false;
            // One lock serializes echoed console output and every stdin write, close and flush, so
            // reader threads and the command loop never interleave on the pipes.
            object ioLock = new();

            // Each stream gets its own reader thread; draining only one could let the other pipe
            // fill and stall the console.
            Thread stdOutThread = new(() =>
            {
                ReadOutput(process.StandardOutput, Console.Out, ref connected, ioLock);
            })
            { IsBackground = true };

            Thread stdErrThread = new(() =>
            {
                ReadOutput(process.StandardError, Console.Error, ref connected, ioLock);
            })
            { IsBackground = true };

            stdOutThread.Start();
            stdErrThread.Start();

            // Wait up to 5 seconds for the console to report connectivity to the host service
            Console.WriteLine($"Waiting for connection to {processParams.Settings.HostService}...");

            // Polls 50 times at 100 ms, about 5 seconds, and stops early once a reader thread sets
            // the flag.
            for (int i = 0; !connected && i < 50; i++)
                Thread.Sleep(100);

            // The init commands are run one chunk at a time where the gap between chunks should be set to
            // "commandDelay" depending on your machine's speed; less responsive machines will require
            // longer delays.

            int commandDelay = processParams.Settings.CommandDelayMilliseconds;

            // Without a detected connection no init commands are sent at all; only the warning is
            // printed.
            if (connected)
            {
                // Send the init commands, flushing every 20 commands
                int commandCount = 0;

                foreach (string acronym in acronyms)
                {
                    Console.WriteLine();
                    Console.WriteLine($"    Initializing adapter: {acronym}...");
                    Console.WriteLine();

                    try
                    {
                        lock (ioLock)
                            process.StandardInput.WriteLine($"init {acronym}");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"    WARNING: Failed to send command: {ex.Message}");
                        // Once stdin fails the console is assumed gone, so the remaining acronyms
                        // are abandoned instead of failing one by one.
                        break;
                    }

                    commandCount++;

                    // Commands go out in chunks of 20 with a pause after each flush; for example,
                    // 45 acronyms flush after 20 and 40 here and the last 5 below.
                    if (commandCount % 20 == 0)
                    {
                        FlushCommands(process, ioLock);
                        Thread.Sleep(commandDelay);
                    }
                }

                // Flush any remaining commands
                if (commandCount % 20 != 0)
                {
                    FlushCommands(process, ioLock);
                    Thread.Sleep(commandDelay);
                }

                Console.WriteLine();
                Console.WriteLine($"Initialized {commandCount:N0} adapters.");
            }
            else
            {
                Console.WriteLine($"WARNING: Never detected connection to {processParams.Settings.HostService}, adapter initializations may not have succeeded.");
            }

            // Close stdin first, then kill the console rather than waiting for it to close on its own
            try
            {
                // Closing stdin first lets the console see end of input before it is killed.
                lock (ioLock)
                    process.StandardInput.Close();
            }
            catch
            {
                // Console may have already exited
            }

            // The console is killed rather than left to exit, and the wait is bounded by the
            // configured timeout.
            process.Kill();
            process.WaitForExit(processParams.Settings.ProcessTimeoutMilliseconds);

            // The joins are bounded at one second because the readers are background threads and
            // must not hang shutdown.
            stdOutThread.Join(1000);
            stdErrThread.Join(1000);

            process.StandardOutput.Close();
            process.StandardError.Close();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"       ERROR: Failed to initialize adapters: {ex.Message}");
        }

        Console.WriteLine();
    }

    // Reads one console stream, echoing "dnp3" / "connect" lines and flagging once "connected" appears.
    private static void ReadOutput(StreamReader pipe, TextWriter output, ref bool connected, object ioLock)
    {
        try
        {
            while (true)
            {
                string? line = pipe.ReadLine();

                if (line is null)
                    break;

                // After the connection is seen, later output is still read to keep the pipe
                // drained but is no longer echoed.
                if (!connected)
                {
                    string lower = line.Trim().ToLowerInvariant();

                    if (lower.Contains("dnp3") || lower.Contains("connect"))
                    {
                        lock (ioLock)
                        {
                            output.WriteLine($"        {line}");
                            output.Flush();
                        }
                    }

                    // "connected" also contains "connect", so the line that sets the flag is
                    // always echoed first; a line reporting a disconnection does not set it.
                    if (lower.Contains("connected") && !lower.Contains("disconnected") && !lower.Contains("not connected"))
                        connected = true;
                }
            }
        }
        catch
        {
            // Stream closed when the console process ends
        }
    }

    // Flushes queued init commands to the console's stdin while holding the output-reader lock.
    private static void FlushCommands(Process process, object ioLock)
    {
        try
        {
            lock (ioLock)
                process.StandardInput.Flush();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"    WARNING: Failed to flush stdin: {ex.Message}");
        }
    }
}

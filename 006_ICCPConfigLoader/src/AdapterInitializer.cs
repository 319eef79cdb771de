using System.Diagnostics;

namespace ICCPConfigLoader;

/// <summary>
/// Encapsulates issuing adapter 'init' commands.
/// </summary>
public static class AdapterInitializer
{
    /// <summary>
    /// Issues 'init [device-name]' commands to the host process for every acronym collected during device processing,
    /// chunking commands and flushing stdin in batches.
    /// </summary>
    /// <param name="processParams">Context shared across the load - settings and processed device acronyms.</param>
    public static void InitializeAdapters(ProcessParameters processParams)
    {
        // Without an existing console executable there is nothing to send commands to, so the load
        // ends here and no device is initialized.
        if (string.IsNullOrWhiteSpace(processParams.Settings.ConsolePath) || !File.Exists(processParams.Settings.ConsolePath))
        {
            Console.WriteLine("     WARNING: host console application not found. Skipping adapter initialization.");
            return;
        }

        IEnumerable<string> acronyms = processParams.ProcessedAcronyms;

        Console.WriteLine();
        Console.WriteLine("Initializing adapters...");

        // All three standard streams are redirected so commands can be written to stdin and the
        // console's output scanned for a connection message. UseShellExecute must be false for
        // that redirection.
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

            // Both reader threads set this shared flag once a line containing "connected" appears;
            // this thread only polls it.
            bool connected = false;
            // Serializes console writes from the reader threads with stdin writes, flushes and the
            // close from this thread.
            object ioLock = new();

            // Background threads, so a reader still blocked in ReadLine cannot keep the loader
            // alive.
            Thread outputThread = new(() => ReadOutput(process.StandardOutput, Console.Out, ref connected, ioLock))
            {
                IsBackground = true
            };

            Thread errorThread = new(() => ReadOutput(process.StandardError, Console.Error, ref connected, ioLock))
            {
                IsBackground = true
            };

            outputThread.Start();
            errorThread.Start();

            Console.WriteLine($"Waiting for connection to {processParams.Settings.HostService}...");

            // Poll up to 5s for connection signal, then proceed regardless
            for (int i = 0; !connected && i < 50; i++)
            {
                Thread.Sleep(100);
            }

            // Pause after each flushed batch, in milliseconds.
            int commandDelay = processParams.Settings.CommandDelayMilliseconds;

            if (connected)
            {
                int commandCount = 0;

                foreach (string acronym in acronyms)
                {
                    Console.WriteLine();
                    Console.WriteLine($"    Initializing adapter for device: {acronym}...");
                    Console.WriteLine();

                    try
                    {
                        lock (ioLock)
                        {
                            process.StandardInput.WriteLine($"init {acronym}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"    WARNING: Failed to send command: {ex.Message}");
                        // A failed write ends the loop, so the remaining acronyms are not sent.
                        break;
                    }

                    commandCount++;

                    // Chunk commands, pausing briefly every 20 to keep buffers drained
                    if (commandCount % 20 == 0)
                    {
                        FlushCommands(process, ioLock);
                        Thread.Sleep(commandDelay);
                    }
                }

                // Flushes the final partial batch. For example, 45 commands flush after 20, after
                // 40, and here for the last 5. An exact multiple of 20 was already flushed inside
                // the loop.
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

            // Closing stdin ends the console's input. A failure is ignored because the process is
            // killed next anyway.
            try
            {
                lock (ioLock)
                {
                    process.StandardInput.Close();
                }
            }
            catch
            {
                // Ignored
            }

            process.Kill();
            process.WaitForExit(processParams.Settings.ProcessTimeoutMilliseconds);
            // Joins are capped at one second each, because a reader ends only when its pipe
            // returns null or throws.
            outputThread.Join(1000);
            errorThread.Join(1000);
            // Closing the pipes after the kill makes any reader still in ReadLine throw, and that
            // reader exits quietly.
            process.StandardOutput.Close();
            process.StandardError.Close();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"       ERROR: Failed to initialize adapters: {ex.Message}");
        }

        Console.WriteLine();
    }

    /// <summary>
    /// Reads a process output stream, forwarding relevant lines and setting the connection flag once connected.
    /// </summary>
    /// <param name="pipe">Standard output or error stream to read from.</param>
    /// <param name="output">Console writer that receives the forwarded lines.</param>
    /// <param name="connected">Connection flag that this thread sets once the host confirms.</param>
    /// <param name="ioLock">Lock guarding console writes and stdin operations shared with the main loop.</param>
    private static void ReadOutput(StreamReader pipe, TextWriter output, ref bool connected, object ioLock)
    {
        try
        {
            while (true)
            {
                string? line = pipe.ReadLine();

                if (line is null)
                    break;

                // After connecting, lines are still read but discarded. This keeps both pipes
                // drained while commands are written.
                if (!connected)
                {
                    string trimmed = line.Trim().ToLowerInvariant();

                    // Only lines mentioning ICCP or a connection are echoed; all other startup
                    // output is dropped.
                    if (trimmed.Contains("iccp") || trimmed.Contains("connect"))
                    {
                        lock (ioLock)
                        {
                            output.WriteLine($"        {line}");
                            output.Flush();
                        }
                    }

                    if (trimmed.Contains("connected") && !trimmed.Contains("disconnected") && !trimmed.Contains("not connected"))
                        connected = true;
                }
            }
        }
        catch
        {
            // Pipe closed during shutdown - exit quietly
        }
    }

    /// <summary>
    /// Flushes any buffered stdin commands to the host process, ignoring expected shutdown failures.
    /// </summary>
    /// <param name="process">Running host process to flush commands to.</param>
    /// <param name="ioLock">Lock guarding stdin operations shared with the output thread.</param>
    private static void FlushCommands(Process process, object ioLock)
    {
        try
        {
            lock (ioLock)
            {
                process.StandardInput.Flush();
            }
        }
        catch (Exception ex)
        {
            // A flush failure is reported, and sending the remaining commands continues.
            Console.WriteLine($"    WARNING: Failed to flush stdin: {ex.Message}");
        }
    }
}

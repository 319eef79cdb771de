// Stand-in for the Gemstone library (not served by any registry): only the members this project calls.
namespace Gemstone.Threading;

/// <summary>
/// Mono keeps a named mutex within its own process. There, the first process to ask for a name also locks a lock file
/// of that name for as long as it runs; in any other process the mutex comes back owned by a thread that never lets it
/// go, so a wait on it times out as it would for a mutex shared with the first process.
/// </summary>
internal static class MonoNamedMutex
{
    private static readonly bool s_isMono = Type.GetType("Mono.Runtime") is not null;
    private static readonly Dictionary<string, FileStream> s_lockFiles = [];

    public static Mutex Share(Mutex mutex, string name)
    {
        if (!s_isMono)
            return mutex;

        lock (s_lockFiles)
        {
            if (s_lockFiles.ContainsKey(name))
                return mutex;

            FileStream lockFile = new(Path.Combine(Path.GetTempPath(), name + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);

            try
            {
                lockFile.Lock(0, 1);
                s_lockFiles[name] = lockFile;
                return mutex;
            }
            catch (IOException)
            {
                // Another process holds the lock
                lockFile.Dispose();
            }
        }

        using ManualResetEventSlim owned = new();

        new Thread(() =>
        {
            mutex.WaitOne();
            owned.Set();
            Thread.Sleep(Timeout.Infinite);
        }) { IsBackground = true }.Start();

        owned.Wait();
        return mutex;
    }
}

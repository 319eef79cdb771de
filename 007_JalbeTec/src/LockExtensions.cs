/*
 * Lets any object be locked through Monitor; each Enter or successful TryEnter needs a matching
 * Exit.
 */
using System.Threading;

namespace JalbeTec;

internal static class LockExtensions
{
    public static void Enter(this object obj) =>
        Monitor.Enter(obj);

    public static bool TryEnter(this object obj, int millisecondsTimeout) =>
        Monitor.TryEnter(obj, millisecondsTimeout);

    public static void Exit(this object obj) =>
        Monitor.Exit(obj);
}

// Stand-in for the Gemstone library (not served by any registry): only the members this project calls.
using System.Security.Cryptography;
using System.Text;

namespace Gemstone.Threading;

/// <summary>
/// Locks shared between processes.
/// </summary>
public static class InterprocessLock
{
    /// <summary>
    /// Gets a named mutex for any name, path characters included: the mutex is named by a hash of the name.
    /// </summary>
    public static Mutex GetNamedMutex(string name, bool globalLock = true)
    {
        using SHA256 hash = SHA256.Create();
        string hashedName = string.Concat(hash.ComputeHash(Encoding.UTF8.GetBytes(name)).Select(value => value.ToString("x2")));

        return MonoNamedMutex.Share(new Mutex(false, (globalLock ? "Global\\" : "Local\\") + hashedName), hashedName);
    }
}

/*
 * Declares imports from the native ICCP library and the delegate shapes it calls back into. All
 * use the C calling convention with ANSI strings. Data arrives through a registered callback as a
 * type, name, integer value, Timestamp, quality byte and change-of-value count.
 */
using System.Runtime.InteropServices;

namespace JalbeTec;

internal static class NativeMethods
{
    private const string DllName = @"JalbeTec.Native.dll";

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int initialize_iccp([MarshalAs(UnmanagedType.LPStr)] string appName);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void terminate_iccp();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void service_iccp_operations();

    /// <summary>
    /// The delegate becomes a native function pointer, so the caller must keep it referenced while
    /// native code may call it, or it can be garbage collected.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void set_log_message_callback(LogMessageCallback callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void set_receive_data_value_callback(ReceiveDataValueCallback callback);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void set_receive_mms_object_name_callback(ReceiveMMSObjectNameCallback callback);
}

/// <summary>
/// DataType crosses as a four-byte integer and quality as one unsigned byte, matching each enum's
/// underlying width.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
internal delegate void ReceiveDataValueCallback([MarshalAs(UnmanagedType.I4)] DataType dataType,
    [MarshalAs(UnmanagedType.LPStr)] string name,
    int value,
    Timestamp timestamp,
    [MarshalAs(UnmanagedType.U1)] DataQuality flags,
    ushort cov);

[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
internal delegate void LogMessageCallback(int logType, [MarshalAs(UnmanagedType.LPStr)] string message);

[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
internal delegate void ReceiveMMSObjectNameCallback([MarshalAs(UnmanagedType.LPStr)] string dvName,
    byte scope,
    [MarshalAs(UnmanagedType.LPStr)] string domainName,
    [MarshalAs(UnmanagedType.LPStr)] string name);

/// <summary>
/// Pack = 4 puts Seconds at offset 0 and Milliseconds at offset 4, padding the struct to 8 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct Timestamp
{
    public int Seconds;
    public short Milliseconds;
}

using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ElraTro.Desktop.Host.DataSecure;

/// <summary>
/// Windows' own key protection (no NuGet dependency): the data-key is sealed to this computer,
/// so it never travels and another machine can't unwrap it.
/// </summary>
internal static class Dpapi
{
    /// <summary>
    /// The same entropy must be supplied on unprotect, so changing these bytes makes every stored
    /// key unreadable.
    /// </summary>
    static readonly byte[] Entropy = "ElraTro Data Secure v1"u8.ToArray();

    public static byte[] Protect(byte[] data) => Run(data, protect: true);
    public static byte[] Unprotect(byte[] data) => Run(data, protect: false);

    static byte[] Run(byte[] data, bool protect)
    {
        // DPAPI exists only on Windows; elsewhere both calls throw instead of returning data.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Data Secure keeps its key with Windows protection.");

        // Both buffers stay pinned until the finally block frees them, because native code holds
        // their addresses.
        var input = Pin(data, out var pinnedIn);
        var entropy = Pin(Entropy, out var pinnedEntropy);
        try
        {
            var ok = protect
                ? CryptProtectData(ref input, "ElraTro Data Secure", ref entropy, IntPtr.Zero, IntPtr.Zero,
                    CRYPTPROTECT_UI_FORBIDDEN | CRYPTPROTECT_LOCAL_MACHINE, out var outBlob)
                : CryptUnprotectData(ref input, IntPtr.Zero, ref entropy, IntPtr.Zero, IntPtr.Zero,
                    CRYPTPROTECT_UI_FORBIDDEN, out outBlob);

            // The error code is read right after the failed call, before another call can
            // overwrite it.
            if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                var bytes = new byte[outBlob.cbData];
                Marshal.Copy(outBlob.pbData, bytes, 0, outBlob.cbData);
                return bytes;
            }
            finally { LocalFree(outBlob.pbData); }
        }
        finally
        {
            pinnedIn.Free();
            pinnedEntropy.Free();
        }
    }

    static DataBlob Pin(byte[] bytes, out GCHandle handle)
    {
        handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        return new() { cbData = bytes.Length, pbData = handle.AddrOfPinnedObject() };
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob { public int cbData; public IntPtr pbData; }

    /// <summary>
    /// LOCAL_MACHINE on Protect: the blob is usable by any process on THIS computer - which is
    /// what a service needs to read a key set up from the desktop app - while still being sealed
    /// to this computer alone: it never travels, and another machine can't unwrap it.
    /// </summary>
    const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;
    /// <summary>
    /// Used only when protecting; unprotect reads the scope from the blob itself.
    /// </summary>
    const int CRYPTPROTECT_LOCAL_MACHINE = 0x4;

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob dataIn, string? description, ref DataBlob entropy,
        IntPtr reserved, IntPtr prompt, int flags, out DataBlob dataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DataBlob dataIn, IntPtr description, ref DataBlob entropy,
        IntPtr reserved, IntPtr prompt, int flags, out DataBlob dataOut);

    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr mem);
}

/*
 * Encrypts and decrypts strings with the Windows data protection API for the current user, keeping
 * results as base64 text. Protect encodes text as UTF-8 and Unprotect decodes base64, then both
 * hand the bytes to Transform. Transform copies them into unmanaged memory, calls crypt32, copies
 * the output back and frees both buffers. A failed API call yields an empty string.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace DalteRix.Core;

/// <summary>Per-user DPAPI protection for stored keys and passwords.</summary>
public static class Secret
{
    /// <summary>
    /// Passed to both calls so the API never shows a prompt; calls that would need user interaction
    /// fail instead.
    /// </summary>
    private const int UiForbidden = 0x1;

    /// <summary>
    /// Mirrors the native blob layout, a byte count followed by a pointer, in declaration order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        public int cbData;
        public nint pbData;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob dataIn, string description,
        nint entropy, nint reserved, nint prompt, int flags, ref DataBlob dataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DataBlob dataIn, nint description,
        nint entropy, nint reserved, nint prompt, int flags, ref DataBlob dataOut);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint mem);

    public static string Protect(string? plain)
    {
        if (string.IsNullOrEmpty(plain)) return "";
        var input = Encoding.UTF8.GetBytes(plain);
        var output = Transform(input, protect: true);
        if (output is null) return "";
        return Convert.ToBase64String(output);
    }

    public static string Unprotect(string? data)
    {
        if (string.IsNullOrEmpty(data)) return "";
        try
        {
            var input = Convert.FromBase64String(data);
            var output = Transform(input, protect: false);
            return output is null ? "" : Encoding.UTF8.GetString(output);
        }
        catch
        {
            return "";
        }
    }

    private static byte[]? Transform(byte[] input, bool protect)
    {
        var inBlob = new DataBlob
        {
            cbData = input.Length,
            pbData = Marshal.AllocHGlobal(input.Length),
        };
        var outBlob = new DataBlob();
        try
        {
            Marshal.Copy(input, 0, inBlob.pbData, input.Length);
            bool ok = protect
                ? CryptProtectData(ref inBlob, "DalteRix", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref outBlob)
                : CryptUnprotectData(ref inBlob, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref outBlob);
            if (!ok) return null;

            var result = new byte[outBlob.cbData];
            Marshal.Copy(outBlob.pbData, result, 0, outBlob.cbData);
            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(inBlob.pbData);
            // The API allocates the output buffer, so it is released with LocalFree, not
            // FreeHGlobal; the zero check skips calls that allocated nothing.
            if (outBlob.pbData != IntPtr.Zero) LocalFree(outBlob.pbData);
        }
    }
}

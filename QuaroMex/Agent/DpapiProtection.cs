/*
 * Wraps the Windows DPAPI calls in crypt32.dll so byte arrays can be encrypted and decrypted
 * without handling a key. Protect and Unprotect follow the same steps. Each pins the managed input
 * and describes it in a DataBlob, then calls the native function with prompts forbidden. It copies
 * the native output into a new managed array. In finally it releases the pin and the native
 * buffers, even when a failed call has raised a Win32Exception with the last error code.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace QuaroMex.Agent;

internal static class DpapiProtection
{
    /// <summary>
    /// Tells DPAPI never to show a prompt, so a call that would need one fails instead.
    /// </summary>
    private const int CryptprotectUiForbidden = 0x1;

    /// <summary>
    /// Sequential layout matches the native blob: a byte count followed by a pointer to the bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        public int Size;
        public nint Data;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DataBlob dataIn,
        string description,
        nint optionalEntropy,
        nint reserved,
        nint prompt,
        int flags,
        ref DataBlob dataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DataBlob dataIn,
        out nint description,
        nint optionalEntropy,
        nint reserved,
        nint prompt,
        int flags,
        ref DataBlob dataOut);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    public static byte[] Protect(byte[] plaintext, string description)
    {
        // Pinning stops the garbage collector from moving the array while native code reads
        // through its address.
        var input = GCHandle.Alloc(plaintext, GCHandleType.Pinned);
        var inputBlob = new DataBlob { Size = plaintext.Length, Data = input.AddrOfPinnedObject() };
        var output = new DataBlob();
        try
        {
            if (!CryptProtectData(ref inputBlob, description, nint.Zero, nint.Zero, nint.Zero, CryptprotectUiForbidden, ref output))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            var result = new byte[output.Size];
            Marshal.Copy(output.Data, result, 0, output.Size);
            return result;
        }
        finally
        {
            input.Free();
            if (output.Data != nint.Zero)
            {
                // DPAPI allocates the output buffer itself, so it is released with LocalFree once
                // the bytes are copied.
                LocalFree(output.Data);
            }
        }
    }

    public static byte[] Unprotect(byte[] ciphertext)
    {
        var input = GCHandle.Alloc(ciphertext, GCHandleType.Pinned);
        var inputBlob = new DataBlob { Size = ciphertext.Length, Data = input.AddrOfPinnedObject() };
        var output = new DataBlob();
        nint description = nint.Zero;
        try
        {
            if (!CryptUnprotectData(ref inputBlob, out description, nint.Zero, nint.Zero, nint.Zero, CryptprotectUiForbidden, ref output))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            var result = new byte[output.Size];
            Marshal.Copy(output.Data, result, 0, output.Size);
            return result;
        }
        finally
        {
            input.Free();
            if (output.Data != nint.Zero)
            {
                LocalFree(output.Data);
            }

            // Unprotect also receives the stored description as a native string. It is never read
            // here but must still be freed.
            if (description != nint.Zero)
            {
                LocalFree(description);
            }
        }
    }
}

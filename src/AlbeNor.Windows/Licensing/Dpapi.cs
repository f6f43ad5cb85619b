/*
 * Encrypts and decrypts byte arrays with Windows DPAPI under the current user's key, adding fixed
 * entropy, so only this user, passing the same entropy, can unprotect the result. Protect and
 * Unprotect both go through Run, which copies the input and entropy into unmanaged blobs, calls
 * the crypt32 function, copies the output into a managed array and frees every native buffer. A
 * failed call surfaces as an IOException.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace AlbeNor.Windows.Licensing;

/// <summary>A minimal DllImport wrapper for DPAPI in the current user's scope (no outside NuGet dependencies; the entropy label ties the data to this release).</summary>
internal static class Dpapi
{
    /// <summary>
    /// Unprotect must receive the same entropy bytes that Protect used, so changing this value
    /// makes all stored license data unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("AlbeNor.License.v1");
    /// <summary>
    /// CRYPTPROTECT_UI_FORBIDDEN makes the call fail rather than show a prompt.
    /// </summary>
    private const int UiForbidden = 0x1;

    public static byte[] Protect(byte[] plain) => Run(plain, protect: true);

    public static byte[] Unprotect(byte[] protectedBytes) => Run(protectedBytes, protect: false);

    private static byte[] Run(byte[] input, bool protect)
    {
        // At least one byte is allocated, so empty input still gets a valid pointer while Size
        // stays 0.
        var inBlob = new DataBlob { Size = input.Length, Data = Marshal.AllocHGlobal(Math.Max(1, input.Length)) };
        var entropyBlob = new DataBlob { Size = Entropy.Length, Data = Marshal.AllocHGlobal(Entropy.Length) };
        try
        {
            Marshal.Copy(input, 0, inBlob.Data, input.Length);
            Marshal.Copy(Entropy, 0, entropyBlob.Data, Entropy.Length);
            bool ok = protect
                ? CryptProtectData(ref inBlob, null, ref entropyBlob, nint.Zero, nint.Zero, UiForbidden, out var outBlob)
                : CryptUnprotectData(ref inBlob, nint.Zero, ref entropyBlob, nint.Zero, nint.Zero, UiForbidden, out outBlob);
            if (!ok)
            {
                throw new IOException("The protected license data could not be processed.");
            }

            try
            {
                var result = new byte[outBlob.Size];
                Marshal.Copy(outBlob.Data, result, 0, outBlob.Size);
                return result;
            }
            finally
            {
                // DPAPI allocates the output buffer itself, so it is released with LocalFree once
                // copied, even if copying throws.
                _ = LocalFree(outBlob.Data);
            }
        }
        finally
        {
            // This runs whether the call fails or succeeds, so the input and entropy buffers are
            // freed on every path.
            Marshal.FreeHGlobal(inBlob.Data);
            Marshal.FreeHGlobal(entropyBlob.Data);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DataBlob
    {
        public int Size;
        public nint Data;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob input, string? description, ref DataBlob entropy, nint reserved, nint prompt, int flags, out DataBlob output);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DataBlob input, nint description, ref DataBlob entropy, nint reserved, nint prompt, int flags, out DataBlob output);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint handle);
}

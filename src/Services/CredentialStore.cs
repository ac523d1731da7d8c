/*
 * Saves one username and token to a file under local application data, encrypted with the Windows
 * data protection API, and reads or deletes it again. Save serializes to JSON, encrypts the UTF-8
 * bytes and overwrites the file; Load reverses those steps and turns any failure into null.
 * Transform holds the native calls and memory handling both directions share.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Dalmenix.Shop.Services;

public static class CredentialStore
{
    private static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Dalmenix.dk B2B Shop");
    private static readonly string FilePath = Path.Combine(DirectoryPath, "login.dat");
    private sealed record SavedLogin(string Username, string Token);
    public static void Save(string username, string token)
    {
        Directory.CreateDirectory(DirectoryPath);
        var json = JsonSerializer.Serialize(new SavedLogin(username, token));
        var protectedData = Protect(Encoding.UTF8.GetBytes(json));
        File.WriteAllBytes(FilePath, protectedData);
    }
    public static (string Username, string Token)? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var protectedData = File.ReadAllBytes(FilePath);
            var json = Encoding.UTF8.GetString(Unprotect(protectedData));
            var item = JsonSerializer.Deserialize<SavedLogin>(json);
            // A blank token counts as no saved login, as do a missing file, a file that cannot be
            // decrypted and unreadable JSON.
            return item is null || string.IsNullOrWhiteSpace(item.Token) ? null : (item.Username, item.Token);
        }
        catch { return null; }
    }
    public static void Clear()
    {
        // Delete errors are swallowed, so a file that cannot be deleted stays and a later Load can
        // still return it.
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch { }
    }
    private static byte[] Protect(byte[] data) => Transform(data, true);
    private static byte[] Unprotect(byte[] data) => Transform(data, false);
    /// <summary>
    /// Copies the managed bytes into an unmanaged buffer for the native call and copies the result
    /// back, so callers never handle native pointers.
    /// </summary>
    private static byte[] Transform(byte[] data, bool protect)
    {
        var input = new DATA_BLOB();
        var output = new DATA_BLOB();
        try
        {
            input.cbData = data.Length;
            input.pbData = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, input.pbData, data.Length);
            // Flags 0 gives the default current-user scope, so the file cannot be decrypted under
            // another Windows account. The description string is stored with the data and is not
            // asked for back when decrypting.
            var ok = protect
                ? CryptProtectData(ref input, "Dalmenix.dk B2B Shop", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0, ref output)
                : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0, ref output);
            // Failure in either direction raises; Load catches this and returns null.
            if (!ok) throw new InvalidOperationException("Login kunne ikke gemmes sikkert.");
            var result = new byte[output.cbData]; Marshal.Copy(output.pbData, result, 0, result.Length); return result;
        }
        finally
        {
            if (input.pbData != IntPtr.Zero) Marshal.FreeHGlobal(input.pbData);
            // The output buffer is allocated by the native call, so it is released with LocalFree
            // rather than FreeHGlobal.
            if (output.pbData != IntPtr.Zero) LocalFree(output.pbData);
        }
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct DATA_BLOB { public int cbData; public IntPtr pbData; }
    [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool CryptProtectData(ref DATA_BLOB pDataIn, string szDataDescr, IntPtr pOptionalEntropy,
        IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);
    [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn, IntPtr ppszDataDescr, IntPtr pOptionalEntropy,
        IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);
    [DllImport("Kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr hMem);
}

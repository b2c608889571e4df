/*
 * Stores one API key in a file in the app's data directory, encrypted with Windows DPAPI for the
 * current user. The same extra entropy bytes must be passed to both Protect and Unprotect.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace RenameAndReorder;

/// <summary>The OpenRouter key, protected for the current Windows user with DPAPI, in the data directory.</summary>
public sealed class OpenRouterKeyVault
{
    static readonly byte[] Entropy = "PhotoTimeFixer.OpenRouter"u8.ToArray();
    static string KeyPath => Path.Combine(App.DataDirectory, "openrouter.key");

    public async Task<string?> LoadAsync()
    {
        if (!File.Exists(KeyPath)) return null;
        // A missing file and data that can't be decrypted, such as a file from another account,
        // both give null.
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(await File.ReadAllBytesAsync(KeyPath), Entropy, DataProtectionScope.CurrentUser)); }
        catch (CryptographicException) { return null; }
    }

    public async Task SaveAsync(string key)
    {
        Directory.CreateDirectory(App.DataDirectory);
        await File.WriteAllBytesAsync(KeyPath, ProtectedData.Protect(Encoding.UTF8.GetBytes(key.Trim()), Entropy, DataProtectionScope.CurrentUser));
    }

    public void Remove() => File.Delete(KeyPath);
}

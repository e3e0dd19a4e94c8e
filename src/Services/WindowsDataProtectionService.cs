/*
 * Encrypts and decrypts strings with DPAPI in current-user scope plus a fixed entropy, turning the
 * encrypted bytes into base64 text for storage.
 */
using System.Security.Cryptography;
using System.Text;

namespace JaldeNo.Services;

/// <summary>
/// Chrání lokální tajemství bez použití hlavního hesla uživatele — data jsou vázána na aktuální Windows účet.
/// </summary>
public static class WindowsDataProtectionService
{
    /// <summary>
    /// Protect and Unprotect must use the same entropy; changing it makes earlier values impossible
    /// to decrypt.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("JaldeNo OAuth v1");

    public static string Protect(string value)
    {
        // Empty input is returned as empty without encryption.
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(bytes);
    }

    public static string Unprotect(string value)
    {
        // Whitespace-only input also returns empty. Text that is not valid base64, or data
        // protected for another user, makes the calls below throw.
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var bytes = ProtectedData.Unprotect(Convert.FromBase64String(value), Entropy, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(bytes);
    }
}

using System.Security.Cryptography;
using System.Text;

namespace Iptv.Infrastructure;

/// <summary>Passwords and M3U links are stored encrypted for the current Windows user (DPAPI), as base64.</summary>
public static class Secret
{
    public static string Protect(string plain) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));

    /// <summary>The plain text, or "" when there is none or it can't be decrypted (another user or computer).</summary>
    public static string Unprotect(string? stored)
    {
        if (string.IsNullOrEmpty(stored))
            return "";
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser)); }
        catch { return ""; }
    }
}

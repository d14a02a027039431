using System.Security.Cryptography;
using System.Text;
using Mivovo.Models;

namespace Mivovo.Services;

/// <summary>The saved sign-in: the member's session token, under Windows' own protection,
/// so quitting Mivovo doesn't sign the member out of everything.
///
/// <para>Windows DPAPI binds the secret to this account on this PC — a copy of the settings
/// file carries no usable login. Only the server-issued session token is ever stored here,
/// never a password.</para>
/// </summary>
internal static class RememberedLogin
{
    private static readonly byte[] Purpose = Encoding.UTF8.GetBytes("MIVOVO remembered login");

    public static void Keep(ServerSettings settings, string token, string userId, string username)
    {
        try
        {
            var sealed_ = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Purpose, DataProtectionScope.CurrentUser);
            settings.RememberedToken = Convert.ToBase64String(sealed_);
            settings.RememberedUserId = userId;
            settings.RememberedUsername = username;
        }
        catch
        {
            // If Windows refuses, just don't remember — never a crash over a convenience.
            Forget(settings);
        }
    }

    /// <summary>The saved session token, or null if nothing valid is saved.</summary>
    public static string Token(ServerSettings settings)
    {
        if (string.IsNullOrEmpty(settings.RememberedToken)) return null;
        try
        {
            var raw = ProtectedData.Unprotect(
                Convert.FromBase64String(settings.RememberedToken), Purpose, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(raw);
        }
        catch
        {
            return null; // a corrupted or foreign blob just means "ask for the password"
        }
    }

    public static void Forget(ServerSettings settings)
    {
        settings.RememberedToken = null;
        settings.RememberedUserId = null;
        settings.RememberedUsername = null;
    }
}

/*
 * Encrypts strings for the current Windows user with DPAPI plus a fixed entropy value and stores
 * the result as Base64. Unprotect reverses this and returns null for null input or any failure.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace MicPen.Core;

/// <summary>
/// ログインのトークンなど、設定ファイルに残す秘密を DPAPI（このユーザーだけが戻せる）で暗号化する
/// </summary>
public static class Secret
{
    private static readonly byte[] Entropy = "MicPen.Secret.v1"u8.ToArray();

    public static string Protect(string value)
    {
        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(bytes);
    }

    /// <summary>戻せないもの（ほかのユーザーや PC で暗号化したもの、壊れたもの）は null</summary>
    public static string? Unprotect(string? protectedValue)
    {
        if (protectedValue is null)
        {
            return null;
        }

        try
        {
            return Decrypt(protectedValue);
        }
        catch (Exception)
        {
            return null;
        }
    }

    // DPAPI のない環境では、読み込めないことがこの中で起きるように分けておく
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string Decrypt(string protectedValue)
    {
        // A malformed Base64 string throws here too and is caught in Unprotect, so it also gives
        // null.
        var bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedValue), Entropy, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(bytes);
    }
}

/*
 * Turns text into a Base64 string protected by Windows DPAPI under the current user's scope, and
 * turns it back. Decrypt returns an empty string for empty input or any failure, so callers cannot
 * tell bad data from empty data.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace FightScoreboard;

/// <summary>
/// Windows DPAPI 加密/解密辅助。
/// 用 CurrentUser 作用域: 只有当前 Windows 用户 + 当前机器能解密。
/// </summary>
public static class DpapiHelper
{
    public static string Encrypt(string plainText)
    {
        // Empty input yields an empty string rather than a protected blob.
        if (string.IsNullOrEmpty(plainText)) return "";
        var raw = Encoding.UTF8.GetBytes(plainText);
        var protectedData = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedData);
    }

    public static string Decrypt(string? encryptedBase64)
    {
        if (string.IsNullOrEmpty(encryptedBase64)) return "";
        try
        {
            var protectedData = Convert.FromBase64String(encryptedBase64);
            var raw = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(raw);
        }
        catch
        {
            return "";
        }
    }
}

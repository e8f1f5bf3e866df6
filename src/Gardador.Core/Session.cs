/*
 * Holds the current user's token, role and name in a process-wide instance and mirrors them into
 * SettingsStore. Save copies the fields and writes them, Clear empties both copies, and TryRestore
 * loads the stored values on startup only if a token exists and its exp claim has not passed. The
 * expiry check decodes the JWT payload without verifying the signature.
 */
using System.Text.Json;

namespace Gardador.Core;

/// <summary>Сессия в памяти + сохранение между запусками (файл профиля).</summary>
public sealed class Session
{
    public static Session Current { get; } = new();

    public string? Token { get; set; }
    /// <summary>Роль пользователя.</summary>
    public string? Role { get; set; }

    public string? Username { get; set; }

    public bool IsAuthenticated => !string.IsNullOrWhiteSpace(Token);

    /// <summary>Запомнить сессию на диск.</summary>
    public void Save()
    {
        SettingsStore.Current.Token = Token;
        SettingsStore.Current.Role = Role;
        SettingsStore.Current.Username = Username;
        SettingsStore.Save();
    }

    /// <summary>Восстановить сессию из файла профиля; false — токена нет или просрочен.</summary>
    public static bool TryRestore()
    {
        var s = SettingsStore.Current;
        // An expired or malformed token leaves Current untouched and returns false, which means a
        // fresh login is needed.
        if (string.IsNullOrWhiteSpace(s.Token) || IsJwtExpired(s.Token))
            return false;
        Current.Token = s.Token;
        Current.Role = s.Role;
        Current.Username = s.Username;
        return true;
    }

    public void Clear()
    {
        Token = null;
        Role = null;
        Username = null;
        SettingsStore.Current.Token = null;
        SettingsStore.Current.Role = null;
        SettingsStore.Current.Username = null;
        SettingsStore.Save();
    }

    /// <summary>JWT-exp из payload без валидации подписи; при любой ошибке считаем просроченным.</summary>
    internal static bool IsJwtExpired(string token)
    {
        try
        {
            var parts = token.Split('.');
            if (parts.Length != 3)
                return true;
            // JWT segments use base64url. Mapping "-" and "_" back and restoring the "=" padding
            // lets Convert.FromBase64String decode them.
            var b64 = parts[1].Replace('-', '+').Replace('_', '/');
            // Length % 4 of 2 needs "==" and 3 needs "=". A remainder of 1 is not valid base64, so
            // the decode throws and the catch reports the token as expired.
            switch (b64.Length % 4)
            {
                case 2: b64 += "=="; break;
                case 3: b64 += "="; break;
            }
            var bytes = Convert.FromBase64String(b64);
            using var doc = JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(bytes));
            // A payload with no numeric exp is treated as not expired.
            if (!doc.RootElement.TryGetProperty("exp", out var expEl) || !expEl.TryGetInt64(out var exp))
                return false;
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // A 60-second margin counts tokens about to expire as expired. For example, with exp =
            // 1000 and now = 940, the result is true.
            return now >= exp - 60;
        }
        catch
        {
            // Any parse or decode failure counts as expired, so TryRestore refuses the token.
            return true;
        }
    }
}

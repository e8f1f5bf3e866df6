/*
 * Resolves the backend and AI base URLs. The API URL is taken from saved settings first, then the
 * ELF_API_BASE_URL environment variable, then the built-in default. The AI URL skips settings and
 * uses only the environment variable or its default. Values are trimmed and lose a trailing slash.
 */
namespace Gardador.Core;

/// <summary>Конфигурация: настройки из окна настроек → переменные окружения → дефолты.</summary>
public static class AppConfig
{
    public const string DefaultApiBaseUrl = "https://pharmacy-service.example";
    public const string DefaultAiBaseUrl = "https://pharmacy-service.example/ai";
    private const string ApiEnv = "ELF_API_BASE_URL";
    private const string AiEnv = "ELF_AI_BASE_URL";

    public static string ApiBaseUrl
    {
        get
        {
            // SettingsStore is read on each access, so a change saved in settings applies to the
            // next ApiClient created without an explicit URL.
            var fromSettings = SettingsStore.Current.ApiBaseUrl;
            if (!string.IsNullOrWhiteSpace(fromSettings))
                return fromSettings.Trim().TrimEnd('/');
            var env = Environment.GetEnvironmentVariable(ApiEnv);
            if (!string.IsNullOrWhiteSpace(env))
                return env.Trim().TrimEnd('/');
            return DefaultApiBaseUrl;
        }
    }

    public static string AiBaseUrl
    {
        get
        {
            // Settings are not consulted here, unlike ApiBaseUrl.
            var env = Environment.GetEnvironmentVariable(AiEnv);
            if (!string.IsNullOrWhiteSpace(env))
                return env.Trim().TrimEnd('/');
            return DefaultAiBaseUrl;
        }
    }
}

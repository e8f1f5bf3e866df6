/*
 * Wraps the HTTP calls a buyer client makes to the backend. The bearer token lives on the
 * instance: LoginAsync or SetToken must run first, and every other call checks it through
 * EnsureAuth before sending. Authorized GETs go through AuthorizedGetAsync, and it, LoginAsync and
 * the invoice download use SendWithRetryAsync. The order and AI calls send only once. On
 * authorized requests, a 401 clears the stored token, so later calls fail locally until the user
 * logs in again. Every failure reaches the caller as an ApiException with a user-facing message,
 * using the server's error text when the body carries one.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Gardador.Core;

public sealed class ApiClient
{
    /// <summary>
    /// With a null naming policy, DTO property names go to and from JSON exactly as declared in the
    /// DTO types.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = null };
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    /// <summary>
    /// Null means not logged in. It is set by LoginAsync or SetToken and cleared by any 401 on an
    /// authorized request.
    /// </summary>
    private string? _token;

    public ApiClient(string? baseUrl = null)
    {
        _baseUrl = (baseUrl ?? AppConfig.ApiBaseUrl).TrimEnd('/');
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
    }

    /// <summary>
    /// Sends every request through the given handler instead of the default transport. The URL is
    /// normalized the same way as in the public constructor.
    /// </summary>
    internal ApiClient(HttpMessageHandler handler, string baseUrl)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(120) };
    }

    public string BaseUrl => _baseUrl;
    public string? Token => _token;
    public bool IsAuthenticated => !string.IsNullOrEmpty(_token);

    /// <summary>
    /// A blank or whitespace token is stored as null, so IsAuthenticated turns false rather than
    /// sending an empty Bearer header.
    /// </summary>
    public void SetToken(string? token) =>
        _token = string.IsNullOrWhiteSpace(token) ? null : token;

    internal string Url(string path) => new Uri(new Uri(_baseUrl + "/"), path.TrimStart('/')).ToString();

    public async Task<LoginResponse> LoginAsync(string username, string password)
    {
        var body = JsonSerializer.Serialize(
            new LoginRequest { Username = username, Password = password }, Json);
        HttpResponseMessage resp;
        try
        {
            // The factory builds a fresh request on every attempt because an HttpRequestMessage
            // cannot be sent twice. The serialized body string is reused each time.
            resp = await SendWithRetryAsync(() =>
                new HttpRequestMessage(HttpMethod.Post, Url("/auth/login"))
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json"),
                }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            throw new ApiException("Не удалось связаться с сервером (" + _baseUrl + "): " + ex.Message, ex);
        }
        var raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        // 401 and 429 get fixed messages. Other failures use the server's error field, or the
        // status code if there is none.
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            throw new ApiException("Неверный логин или пароль.");
        if (resp.StatusCode == HttpStatusCode.TooManyRequests)
            throw new ApiException("Слишком много запросов. Подождите немного и повторите.");
        if (!resp.IsSuccessStatusCode)
            throw new ApiException(TryError(raw) ?? $"Ошибка авторизации ({(int)resp.StatusCode}).");

        // A success status alone is not enough: a missing body or blank Token is rejected, and the
        // previous token is kept.
        var data = JsonSerializer.Deserialize<LoginResponse>(raw, Json);
        if (data is null || string.IsNullOrWhiteSpace(data.Token))
            throw new ApiException("Сервер вернул пустой токен.");

        _token = data.Token;
        return data;
    }

    public async Task<List<BuyerReportLineDto>> GetBuyerReportAsync(DateTime from, DateTime to)
    {
        EnsureAuth();
        var path = $"/api/buyer/report?date_from={from:yyyy-MM-dd}&date_to={to:yyyy-MM-dd}";
        var raw = await AuthorizedGetAsync(path, "формирование отчёта").ConfigureAwait(false);
        var parsed = JsonSerializer.Deserialize<BuyerReportResponse>(raw, Json);
        return parsed?.Lines ?? new();
    }

    public async Task<AiReportResult> GenerateAiReportAsync(string prompt, string format = "docx")
    {
        EnsureAuth();
        if (string.IsNullOrWhiteSpace(prompt))
            throw new ApiException("Пустой запрос для ИИ.");

        // The AI service has its own base URL from AppConfig and is not built through Url. The
        // token travels inside the JSON body, not in an Authorization header.
        var url = new Uri(new Uri(AppConfig.AiBaseUrl.TrimEnd('/') + "/"), "generate").ToString();
        var body = JsonSerializer.Serialize(new AiReportRequest
        {
            Prompt = prompt,
            Token = _token,
            Format = format,
        }, Json);
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage resp;
        // This is a single send with no retry. Any exception, including a timeout, becomes an
        // ApiException.
        try { resp = await _http.SendAsync(req).ConfigureAwait(false); }
        catch (Exception ex) { throw new ApiException("ИИ-сервис недоступен: " + ex.Message, ex); }

        if (!resp.IsSuccessStatusCode)
        {
            var raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            throw new ApiException($"ИИ-сервис вернул {(int)resp.StatusCode}: {TryError(raw) ?? raw}");
        }

        var data = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        // Any format other than "xlsx" falls back to the .docx name. The server's
        // Content-Disposition name wins when present, with FileNameStar checked before FileName
        // and surrounding quotes trimmed.
        var fallback = format == "xlsx" ? "Отчёт.xlsx" : "Отчёт.docx";
        var name = resp.Content.Headers.ContentDisposition?.FileNameStar
                   ?? resp.Content.Headers.ContentDisposition?.FileName
                   ?? fallback;
        return new AiReportResult { Content = data, FileName = name.Trim('"') };
    }

    public async Task<PriceSummaryResponse> GetPriceSummaryAsync(
        string? q = null, int limit = 200, int offset = 0, string? priceListId = null)
    {
        EnsureAuth();
        var path = $"/api/supplier-prices/summary?limit={limit}&offset={offset}";
        // The search text is added only if it has at least two characters after trimming. For
        // example, "a" is ignored, while " ab " becomes "&q=ab".
        if (!string.IsNullOrWhiteSpace(q) && q.Trim().Length >= 2)
            path += "&q=" + Uri.EscapeDataString(q.Trim());
        if (!string.IsNullOrWhiteSpace(priceListId))
            path += "&price_list_id=" + Uri.EscapeDataString(priceListId);
        var raw = await AuthorizedGetAsync(path, "загрузку прайса").ConfigureAwait(false);
        return JsonSerializer.Deserialize<PriceSummaryResponse>(raw, Json) ?? new PriceSummaryResponse();
    }

    public async Task<List<BuyerPriceListDto>> GetBuyerPriceListsAsync()
    {
        EnsureAuth();
        var raw = await AuthorizedGetAsync("/api/buyer/price-lists", "загрузку прайсов").ConfigureAwait(false);
        // A body that fails to parse yields an empty list. HTTP and auth errors have already been
        // thrown by AuthorizedGetAsync.
        try
        {
            return JsonSerializer.Deserialize<List<BuyerPriceListDto>>(raw, Json) ?? new();
        }
        catch
        {
            return new();
        }
    }

    public async Task<BuyerOrderResponse> CreateOrderAsync(BuyerOrderCreateRequest request)
    {
        EnsureAuth();
        // Rejects an empty cart before any network call.
        if (request.Items.Count == 0)
            throw new ApiException("Корзина пуста.");
        var body = JsonSerializer.Serialize(request, Json);
        using var req = new HttpRequestMessage(HttpMethod.Post, Url("/api/buyer/orders"))
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        HttpResponseMessage resp;
        // Sent once without retry. Transport errors surface as ApiException immediately.
        try { resp = await _http.SendAsync(req).ConfigureAwait(false); }
        catch (Exception ex) { throw new ApiException("Не удалось отправить заказ: " + ex.Message, ex); }

        var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        // Clearing the token makes EnsureAuth reject further calls until a new login.
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
        {
            _token = null;
            throw new ApiException("Сессия истекла, войдите снова.");
        }
        if (!resp.IsSuccessStatusCode)
            throw new ApiException(TryError(text) ?? $"Ошибка создания заказа ({(int)resp.StatusCode}).");

        return JsonSerializer.Deserialize<BuyerOrderResponse>(text, Json) ?? new();
    }

    /// <summary>Следующий глобальный номер (резервируется на сервере).</summary>
    public async Task<string?> NextGlobalSignAsync()
    {
        // Returns the "global_sign" string from the JSON response, or null if the property is
        // missing or the body is not valid JSON.
        EnsureAuth();
        var raw = await AuthorizedGetAsync("/api/buyer/global-sign/next", "резервирование номера").ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(raw);
            return doc.RootElement.TryGetProperty("global_sign", out var gs) ? gs.GetString() : null;
        }
        catch { return null; }
    }

    public async Task<List<BuyerLocationDto>> GetBuyerLocationsAsync()
    {
        EnsureAuth();
        var raw = await AuthorizedGetAsync("/api/buyer/locations", "загрузку грузополучателей").ConfigureAwait(false);
        try { return JsonSerializer.Deserialize<List<BuyerLocationDto>>(raw, Json) ?? new(); }
        catch { return new(); }
    }

    /// <summary>Накладная DBF по заказу (с повтором при транспортных сбоях).</summary>
    public async Task<InvoiceDbfResult> GetInvoiceDbfAsync(string orderId)
    {
        // Returns either file bytes or a message. It throws only on transport failure, on 401, or
        // on an error status without a JSON "message".
        EnsureAuth();
        HttpResponseMessage resp;
        try
        {
            resp = await SendWithRetryAsync(() =>
                new HttpRequestMessage(HttpMethod.Get,
                    Url("/api/buyer/invoice-dbf?order_id=" + Uri.EscapeDataString(orderId)))
                {
                    Headers = { Authorization = new AuthenticationHeaderValue("Bearer", _token) },
                }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            throw new ApiException("Не удалось получить накладную: " + ex.Message, ex);
        }
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
        {
            _token = null;
            throw new ApiException("Сессия истекла, войдите снова.");
        }
        var ct = resp.Content.Headers.ContentType?.MediaType ?? "";
        // The file is taken only when the status is success and the media type contains
        // "octet-stream". Any other response is read as text.
        if (resp.IsSuccessStatusCode && ct.Contains("octet-stream", StringComparison.OrdinalIgnoreCase))
        {
            var bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            var name = resp.Content.Headers.ContentDisposition?.FileNameStar
                       ?? resp.Content.Headers.ContentDisposition?.FileName
                       ?? "Накладная.dbf";
            return new InvoiceDbfResult { Content = bytes, FileName = name.Trim('"') };
        }
        var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        // A JSON "message" is returned as the result even when the status is an error, so it takes
        // priority over the throw below.
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.TryGetProperty("message", out var msg))
                return new InvoiceDbfResult { Message = msg.GetString() ?? "Накладная недоступна." };
        }
        catch { }
        // A success response that is neither binary nor carries a message ends with the default
        // "unavailable" message.
        if (!resp.IsSuccessStatusCode)
            throw new ApiException(TryError(text) ?? $"Ошибка получения накладной ({(int)resp.StatusCode}).");
        return new InvoiceDbfResult { Message = "Накладная недоступна." };
    }

    /// <summary>
    /// The op text goes into the error messages. The Authorization header is rebuilt on each
    /// attempt from the current _token.
    /// </summary>
    private async Task<string> AuthorizedGetAsync(string path, string op)
    {
        HttpResponseMessage resp;
        try
        {
            resp = await SendWithRetryAsync(() =>
                new HttpRequestMessage(HttpMethod.Get, Url(path))
                {
                    Headers = { Authorization = new AuthenticationHeaderValue("Bearer", _token) },
                }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            throw new ApiException("Не удалось выполнить " + op + ": " + ex.Message, ex);
        }
        var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        // The body is read before the status check so that TryError can pull the server's message
        // from it.
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
        {
            _token = null;
            throw new ApiException("Сессия истекла, войдите снова.");
        }
        if (!resp.IsSuccessStatusCode)
            throw new ApiException(TryError(text) ?? $"Ошибка сервера ({(int)resp.StatusCode}) при {op}.");
        return text;
    }

    /// <summary>Повтор только при транспортных сбоях, по умолчанию до 2 раз — быстро.</summary>
    private async Task<HttpResponseMessage> SendWithRetryAsync(Func<HttpRequestMessage> make, int retries = 2)
    {
        // Only HttpRequestException triggers another attempt. Any other exception, such as a
        // timeout cancellation, propagates at once. With retries = 2 there are three attempts with
        // waits of 250 ms and 500 ms between them, and after the last failure the final exception
        // is rethrown.
        Exception? last = null;
        for (var attempt = 0; attempt <= retries; attempt++)
        {
            using var req = make();
            try
            {
                return await _http.SendAsync(req).ConfigureAwait(false);
            }
            catch (HttpRequestException ex) { last = ex; }
            if (attempt < retries)
                await Task.Delay(250 * (attempt + 1)).ConfigureAwait(false);
        }
        throw last!;
    }

    private void EnsureAuth()
    {
        if (!IsAuthenticated)
            throw new ApiException("Требуется авторизация.");
    }

    /// <summary>
    /// Returns the Error property of a JSON error body. Blank or non-JSON bodies give null, so
    /// callers fall back to a status-code message.
    /// </summary>
    private static string? TryError(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            return JsonSerializer.Deserialize<ErrorResponse>(body, Json)?.Error;
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// Carries the user-facing message, and the original exception when a transport failure caused it.
/// </summary>
public sealed class ApiException : Exception
{
    public ApiException(string message, Exception? inner = null) : base(message, inner) { }
}

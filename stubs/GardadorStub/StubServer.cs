// Stand-in for the outside services the client talks to: the wholesale server (/auth, /api/...),
// the AI report service (/ai/generate) and the update feed (/api/app/latest, /download/...).
// It serves the users, price lists, price items and locations of data.json and keeps the orders
// it is sent in memory. Not the real server: a small replacement so the client runs end to end.
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Gardador.Stub;

public sealed record StubUser(string Username, string Password, string Role);
public sealed record StubPriceList(string PriceListId, string Name, string SupplierName, double MarkupPct, double DefaultMarkupPct);
public sealed record StubLocation(string BuyerLocationId, string Address, string Code, bool IsDefault);

public sealed class StubItem
{
    public string SupplierPriceId { get; set; } = "";
    public string PriceListId { get; set; } = "";
    public string? SupplierName { get; set; }
    public string DrugName { get; set; } = "";
    public string? CureForm { get; set; }
    public string? Barcode { get; set; }
    public decimal Price { get; set; }
    public decimal Quantity { get; set; }
    public string? ExpiryDate { get; set; }
    public string? Manufacturer { get; set; }
    public string? TradeName { get; set; }
    public long EsCode { get; set; }
}

public sealed class StubData
{
    public List<StubUser> Users { get; set; } = new();
    public List<StubPriceList> PriceLists { get; set; } = new();
    public List<StubLocation> Locations { get; set; } = new();
    public List<StubItem> Items { get; set; } = new();
}

public sealed record StubOrderLine(StubItem Item, decimal Qty);
public sealed record StubOrder(string OrderId, string User, string GlobalSign, DateTime Date, string Location,
    string? Comment, List<StubOrderLine> Lines);

public static class StubServer
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
    private static readonly byte[] Key = Encoding.UTF8.GetBytes("gardador-stub-signing-key");

    public static WebApplication Build(string[] args)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var builder = WebApplication.CreateBuilder(args);
        if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:5080");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = Json.PropertyNamingPolicy;
            o.SerializerOptions.Encoder = Json.Encoder;
        });
        var app = builder.Build();

        var data = JsonSerializer.Deserialize<StubData>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")), Json)!;
        foreach (var it in data.Items)
            it.SupplierName = data.PriceLists.First(p => p.PriceListId == it.PriceListId).SupplierName;
        var orders = new List<StubOrder>();
        var signs = 0;

        app.MapPost("/auth/login", (JsonObject body) =>
        {
            var user = data.Users.FirstOrDefault(u => u.Username == (string?)body["username"]
                                                      && u.Password == (string?)body["password"]);
            return user is null
                ? Results.Json(new { error = "Неверный логин или пароль." }, statusCode: 401)
                : Results.Json(new { token = IssueToken(user), role = user.Role });
        });

        app.MapGet("/api/supplier-prices/summary", (HttpContext ctx, string? q, int? limit, int? offset, string? price_list_id) =>
        {
            if (UserOf(ctx) is null) return Unauthorized();
            var found = data.Items
                .Where(i => price_list_id is null || i.PriceListId == price_list_id)
                .Where(i => q is null || i.DrugName.Contains(q, StringComparison.OrdinalIgnoreCase)
                            || (i.TradeName?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false))
                .OrderBy(i => i.DrugName).ThenBy(i => i.Price).ToList();
            var page = found.Skip(Math.Max(offset ?? 0, 0)).Take(Math.Max(limit ?? 200, 0));
            return Results.Json(new { summary = page, total_drugs = found.Count });
        });

        app.MapGet("/api/buyer/price-lists", (HttpContext ctx) =>
            UserOf(ctx) is null ? Unauthorized() : Results.Json(data.PriceLists));

        app.MapGet("/api/buyer/locations", (HttpContext ctx) =>
            UserOf(ctx) is null ? Unauthorized() : Results.Json(data.Locations));

        app.MapGet("/api/buyer/global-sign/next", (HttpContext ctx) =>
        {
            if (UserOf(ctx) is null) return Unauthorized();
            lock (orders) return Results.Json(new { global_sign = $"EX-{++signs:D6}" });
        });

        app.MapPost("/api/buyer/orders", (HttpContext ctx, JsonObject body) =>
        {
            var user = UserOf(ctx);
            if (user is null) return Unauthorized();
            var lines = new List<StubOrderLine>();
            foreach (var node in body["items"]?.AsArray() ?? new JsonArray())
            {
                var id = (string?)node?["supplier_price_id"];
                var item = data.Items.FirstOrDefault(i => i.SupplierPriceId == id);
                var qty = node?["qty"]?.GetValue<decimal>() ?? 0;
                if (item is null) return Results.Json(new { error = $"Позиция {id} не найдена в прайсе." }, statusCode: 400);
                if (qty <= 0) return Results.Json(new { error = $"Неверное количество для {item.DrugName}." }, statusCode: 400);
                lines.Add(new StubOrderLine(item, qty));
            }
            if (lines.Count == 0) return Results.Json(new { error = "Заказ пуст." }, statusCode: 400);
            var loc = data.Locations.FirstOrDefault(l => l.BuyerLocationId == (string?)body["location_id"])
                      ?? data.Locations.First(l => l.IsDefault);
            StubOrder order;
            lock (orders)
            {
                var sign = (string?)body["global_sign"] ?? $"EX-{++signs:D6}";
                order = new StubOrder(Guid.NewGuid().ToString("N"), user, sign, DateTime.UtcNow, loc.Address,
                    (string?)body["comment"], lines);
                orders.Add(order);
            }
            return Results.Json(new
            {
                order_id = order.OrderId,
                global_sign = order.GlobalSign,
                items_count = lines.Count,
                total_amount = lines.Sum(l => l.Item.Price * l.Qty),
            });
        });

        app.MapGet("/api/buyer/report", (HttpContext ctx, DateTime date_from, DateTime date_to) =>
        {
            var user = UserOf(ctx);
            if (user is null) return Unauthorized();
            List<StubOrder> mine;
            lock (orders)
                mine = orders.Where(o => o.User == user && o.Date.ToLocalTime().Date >= date_from.Date
                                         && o.Date.ToLocalTime().Date <= date_to.Date).ToList();
            var lines = mine.SelectMany(o => o.Lines.Select(l => new
            {
                order_id = o.OrderId,
                order_date = o.Date,
                global_sign = o.GlobalSign,
                supplier = l.Item.SupplierName,
                location = o.Location,
                item_name = l.Item.DrugName,
                item_code = l.Item.EsCode.ToString(CultureInfo.InvariantCulture),
                qty = l.Qty,
                unit_price = l.Item.Price,
                sum = l.Item.Price * l.Qty,
                status = "Принят",
            }));
            return Results.Json(new { lines });
        });

        app.MapGet("/api/buyer/invoice-dbf", (HttpContext ctx, string? order_id) =>
        {
            var user = UserOf(ctx);
            if (user is null) return Unauthorized();
            StubOrder? order;
            lock (orders) order = orders.FirstOrDefault(o => o.User == user && o.OrderId == order_id);
            if (order is null)
                return Results.Json(new { message = $"Накладная по заказу {order_id} не найдена." }, statusCode: 404);
            return Results.File(BuildDbf(order), "application/octet-stream", $"{order.GlobalSign}.dbf");
        });

        app.MapGet("/api/app/latest", (HttpRequest req) => Results.Json(new
        {
            version = Environment.GetEnvironmentVariable("STUB_LATEST_VERSION")
                      ?? typeof(StubServer).Assembly.GetName().Version!.ToString(3),
            url = $"{req.Scheme}://{req.Host}/download/GardadorSetup.exe",
        }));

        // Every request gets the same 512 KiB computed from each byte's index, not a built
        // installer, while UpdateViewModel saves whatever arrives and starts it as one.
        app.MapGet("/download/GardadorSetup.exe", () =>
            Results.File(Enumerable.Range(0, 512 * 1024).Select(i => (byte)(i * 31)).ToArray(),
                "application/octet-stream", "GardadorSetup.exe"));

        app.MapPost("/ai/generate", (JsonObject body) =>
        {
            if (UserFromToken((string?)body["token"]) is null)
                return Results.Json(new { error = "Недействительный токен." }, statusCode: 401);
            var prompt = ((string?)body["prompt"])?.Trim();
            if (string.IsNullOrEmpty(prompt)) return Results.Json(new { error = "Пустой запрос." }, statusCode: 400);
            var text = new[] { "Отчёт по запросу: " + prompt, "Сформирован: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm") };
            return (string?)body["format"] == "xlsx"
                ? Results.File(Xlsx(text), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "Отчёт ИИ.xlsx")
                : Results.File(Docx(text), "application/vnd.openxmlformats-officedocument.wordprocessingml.document", "Отчёт ИИ.docx");
        });

        return app;
    }

    private static IResult Unauthorized() => Results.Json(new { error = "Требуется авторизация." }, statusCode: 401);

    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>An HS256 JWT with sub, role and exp (8 hours).</summary>
    private static string IssueToken(StubUser user)
    {
        var head = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
        var exp = DateTimeOffset.UtcNow.AddHours(8).ToUnixTimeSeconds();
        var body = B64(JsonSerializer.SerializeToUtf8Bytes(new { sub = user.Username, role = user.Role, exp }));
        return $"{head}.{body}.{B64(HMACSHA256.HashData(Key, Encoding.ASCII.GetBytes(head + "." + body)))}";
    }

    private static string? UserOf(HttpContext ctx)
    {
        var auth = ctx.Request.Headers.Authorization.ToString();
        return auth.StartsWith("Bearer ", StringComparison.Ordinal) ? UserFromToken(auth[7..]) : null;
    }

    /// <summary>The user of a token with a good signature that has not expired, else null.</summary>
    private static string? UserFromToken(string? token)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 }) return null;
        if (B64(HMACSHA256.HashData(Key, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]))) != parts[2]) return null;
        var b64 = parts[1].Replace('-', '+').Replace('_', '/');
        using var doc = JsonDocument.Parse(Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=')));
        if (doc.RootElement.GetProperty("exp").GetInt64() <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
        return doc.RootElement.GetProperty("sub").GetString();
    }

    /// <summary>dBase III file (cp866) with one record per order line.</summary>
    internal static byte[] BuildDbf(StubOrder order)
    {
        (string Name, char Type, byte Len, byte Dec)[] fields =
        {
            ("NDOC", 'C', 20, 0), ("NAME", 'C', 80, 0), ("CODE", 'C', 20, 0), ("BARCODE", 'C', 13, 0),
            ("SUPPLIER", 'C', 40, 0), ("QTY", 'N', 12, 3), ("PRICE", 'N', 12, 2), ("SUMMA", 'N', 14, 2),
        };
        var enc = Encoding.GetEncoding(866);
        var recLen = 1 + fields.Sum(f => f.Len);
        var headLen = 32 + 32 * fields.Length + 1;
        using var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        var d = order.Date.ToLocalTime();
        w.Write((byte)0x03);
        w.Write(new[] { (byte)(d.Year - 1900), (byte)d.Month, (byte)d.Day });
        w.Write(order.Lines.Count);
        w.Write((short)headLen);
        w.Write((short)recLen);
        w.Write(new byte[17]);
        w.Write((byte)0x65); // language driver: cp866
        w.Write(new byte[2]);
        foreach (var f in fields)
        {
            var name = new byte[11];
            Encoding.ASCII.GetBytes(f.Name).CopyTo(name, 0);
            w.Write(name);
            w.Write((byte)f.Type);
            w.Write(new byte[4]);
            w.Write(f.Len);
            w.Write(f.Dec);
            w.Write(new byte[14]);
        }
        w.Write((byte)0x0D);
        foreach (var l in order.Lines)
        {
            object?[] values = { order.GlobalSign, l.Item.DrugName, l.Item.EsCode.ToString(CultureInfo.InvariantCulture),
                l.Item.Barcode, l.Item.SupplierName, l.Qty, l.Item.Price, l.Item.Price * l.Qty };
            w.Write((byte)' ');
            for (var i = 0; i < fields.Length; i++)
            {
                var f = fields[i];
                var s = f.Type == 'N'
                    ? ((decimal)values[i]!).ToString("F" + f.Dec, CultureInfo.InvariantCulture).PadLeft(f.Len)
                    : ((string?)values[i] ?? "").PadRight(f.Len);
                w.Write(enc.GetBytes(s[..f.Len]));
            }
        }
        w.Write((byte)0x1A);
        return ms.ToArray();
    }

    private static byte[] Zip(params (string Path, XElement Xml)[] parts)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
            foreach (var (path, xml) in parts)
            {
                using var s = zip.CreateEntry(path).Open();
                new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), xml).Save(s);
            }
        return ms.ToArray();
    }

    private static readonly XNamespace Ct = "http://schemas.openxmlformats.org/package/2006/content-types";
    private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";
    private const string Office = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    private static XElement Types(string part, string type) => new(Ct + "Types",
        new XElement(Ct + "Default", new XAttribute("Extension", "rels"),
            new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
        new XElement(Ct + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
        new XElement(Ct + "Override", new XAttribute("PartName", part), new XAttribute("ContentType", type)));

    private static XElement Rels(string type, string target) => new(Rel + "Relationships",
        new XElement(Rel + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Type", type),
            new XAttribute("Target", target)));

    private static byte[] Docx(string[] lines)
    {
        XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        return Zip(
            ("[Content_Types].xml", Types("/word/document.xml",
                "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml")),
            ("_rels/.rels", Rels(Office + "/officeDocument", "word/document.xml")),
            ("word/document.xml", new XElement(w + "document", new XAttribute(XNamespace.Xmlns + "w", w),
                new XElement(w + "body", lines.Select(l =>
                    new XElement(w + "p", new XElement(w + "r", new XElement(w + "t", l))))))));
    }

    private static byte[] Xlsx(string[] lines)
    {
        XNamespace m = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        XNamespace r = Office;
        var types = Types("/xl/workbook.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml");
        types.Add(new XElement(Ct + "Override", new XAttribute("PartName", "/xl/worksheets/sheet1.xml"),
            new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")));
        return Zip(
            ("[Content_Types].xml", types),
            ("_rels/.rels", Rels(Office + "/officeDocument", "xl/workbook.xml")),
            ("xl/_rels/workbook.xml.rels", Rels(Office + "/worksheet", "worksheets/sheet1.xml")),
            ("xl/workbook.xml", new XElement(m + "workbook", new XAttribute(XNamespace.Xmlns + "r", r),
                new XElement(m + "sheets", new XElement(m + "sheet", new XAttribute("name", "Отчёт"),
                    new XAttribute("sheetId", 1), new XAttribute(r + "id", "rId1"))))),
            ("xl/worksheets/sheet1.xml", new XElement(m + "worksheet", new XElement(m + "sheetData",
                lines.Select((l, i) => new XElement(m + "row", new XAttribute("r", i + 1),
                    new XElement(m + "c", new XAttribute("r", $"A{i + 1}"), new XAttribute("t", "inlineStr"),
                        new XElement(m + "is", new XElement(m + "t", l)))))))));
    }
}

/*
 * These classes describe the JSON exchanged with the server: login, price summaries, buyer price
 * lists and locations, order creation, order reports, AI report requests and error messages. Each
 * JsonPropertyName attribute maps a snake_case JSON key to its C# property. InvoiceDbfResult and
 * AiReportResult have no such attributes and only hold returned files in memory.
 */
using System.Text.Json.Serialization;

namespace Gardador.Core;

/// <summary>
/// Lines stays null when the "lines" key is absent, so readers must check for null before
/// iterating.
/// </summary>
public sealed class BuyerReportResponse
{
    [JsonPropertyName("lines")]
    public List<BuyerReportLineDto>? Lines { get; set; }
}

public sealed class ErrorResponse
{
    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

public sealed class PriceSummaryResponse
{
    [JsonPropertyName("summary")]
    public List<PriceItem>? Summary { get; set; }

    /// <summary>
    /// TotalDrugs is read on its own, and nothing here ties it to Summary.Count.
    /// </summary>
    [JsonPropertyName("total_drugs")]
    public int TotalDrugs { get; set; }
}

public sealed class PriceItem
{
    [JsonPropertyName("supplier_price_id")]
    public string? SupplierPriceId { get; set; }

    [JsonPropertyName("supplier_name")]
    public string? SupplierName { get; set; }

    [JsonPropertyName("drug_name")]
    public string? DrugName { get; set; }

    [JsonPropertyName("cure_form")]
    public string? CureForm { get; set; }

    [JsonPropertyName("barcode")]
    public string? Barcode { get; set; }

    /// <summary>
    /// Price and Quantity are decimal, so fractional quantities such as 0.5 deserialize without
    /// rounding.
    /// </summary>
    [JsonPropertyName("price")]
    public decimal Price { get; set; }

    [JsonPropertyName("quantity")]
    public decimal Quantity { get; set; }

    /// <summary>
    /// ExpiryDate is kept as the raw string and is not parsed, unlike OrderDate in
    /// BuyerReportLineDto.
    /// </summary>
    [JsonPropertyName("expiry_date")]
    public string? ExpiryDate { get; set; }

    [JsonPropertyName("manufacturer")]
    public string? Manufacturer { get; set; }

    [JsonPropertyName("trade_name")]
    public string? TradeName { get; set; }

    /// <summary>
    /// EsCode is a non-nullable long, so a missing "es_code" key leaves it at 0.
    /// </summary>
    [JsonPropertyName("es_code")]
    public long EsCode { get; set; }
}

/// <summary>Накладная DBF: файл либо сообщение с причиной.</summary>
public sealed class InvoiceDbfResult
{
    /// <summary>
    /// Without JsonPropertyName attributes, these three properties would serialize under their C#
    /// names.
    /// </summary>
    public byte[]? Content { get; set; }
    public string? FileName { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// An empty byte array counts as no file.
    /// </summary>
    public bool HasFile => Content is { Length: > 0 };
}

public sealed class BuyerPriceListDto
{
    [JsonPropertyName("price_list_id")]
    public string? PriceListId { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("supplier_name")]
    public string? SupplierName { get; set; }

    /// <summary>
    /// Markup values come from the server; this client only carries them.
    /// </summary>
    [JsonPropertyName("markup_pct")]
    public double MarkupPct { get; set; }

    /// <summary>
    /// Both markup values are plain doubles, so a missing key reads as 0 rather than null.
    /// </summary>
    [JsonPropertyName("default_markup_pct")]
    public double DefaultMarkupPct { get; set; }

    /// <summary>
    /// Label for lists. Without a supplier it is Name, or "Прайс" when Name is null.
    /// </summary>
    public override string ToString() =>
        string.IsNullOrWhiteSpace(SupplierName) ? Name ?? "Прайс" : $"{Name} · {SupplierName}";
}

public sealed class BuyerOrderItemReq
{
    /// <summary>
    /// Qty is double here, while DraftItem.Qty is decimal, so copying a draft line into a request
    /// converts the type.
    /// </summary>
    [JsonPropertyName("qty")]
    public double Qty { get; set; }

    /// <summary>
    /// SupplierPriceId defaults to an empty string, so it is never null unless assigned null.
    /// </summary>
    [JsonPropertyName("supplier_price_id")]
    public string SupplierPriceId { get; set; } = "";

    [JsonPropertyName("item_name")]
    public string? ItemName { get; set; }

    [JsonPropertyName("barcode")]
    public string? Barcode { get; set; }
}

public sealed class LoginRequest
{
    [JsonPropertyName("username")]
    public string Username { get; set; } = "";

    [JsonPropertyName("password")]
    public string Password { get; set; } = "";
}

public sealed class LoginResponse
{
    /// <summary>
    /// Token and Role are nullable, so a response without them deserializes instead of failing.
    /// </summary>
    [JsonPropertyName("token")]
    public string? Token { get; set; }

    [JsonPropertyName("role")]
    public string? Role { get; set; }
}

public sealed class BuyerReportLineDto
{
    [JsonPropertyName("order_id")]
    public string? OrderId { get; set; }

    /// <summary>
    /// A missing or null "order_date" stays null. A date string that System.Text.Json cannot parse
    /// as DateTime makes deserialization throw.
    /// </summary>
    [JsonPropertyName("order_date")]
    public DateTime? OrderDate { get; set; }

    [JsonPropertyName("global_sign")]
    public string? GlobalSign { get; set; }

    [JsonPropertyName("supplier")]
    public string? Supplier { get; set; }

    [JsonPropertyName("location")]
    public string? Location { get; set; }

    [JsonPropertyName("item_name")]
    public string? ItemName { get; set; }

    [JsonPropertyName("item_code")]
    public string? ItemCode { get; set; }

    [JsonPropertyName("qty")]
    public decimal Qty { get; set; }

    [JsonPropertyName("unit_price")]
    public decimal UnitPrice { get; set; }

    /// <summary>
    /// Sum comes from the server and is not computed from Qty times UnitPrice, unlike
    /// DraftItem.LineSum.
    /// </summary>
    [JsonPropertyName("sum")]
    public decimal Sum { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }
}

public sealed class AiReportRequest
{
    [JsonPropertyName("prompt")]
    public string Prompt { get; set; } = "";

    [JsonPropertyName("token")]
    public string? Token { get; set; }

    /// <summary>
    /// Format is "docx" unless the caller sets another value.
    /// </summary>
    [JsonPropertyName("format")]
    public string Format { get; set; } = "docx";
}

/// <summary>Файл, который вернул ИИ-сервис.</summary>
public sealed class AiReportResult
{
    /// <summary>
    /// Content starts as an empty array, so it is non-null until something assigns null.
    /// </summary>
    public byte[] Content { get; set; } = [];
    public string FileName { get; set; } = "";
}

public sealed class BuyerOrderCreateRequest
{
    [JsonPropertyName("global_sign")]
    public string? GlobalSign { get; set; }

    [JsonPropertyName("location_id")]
    public string? LocationId { get; set; }

    [JsonPropertyName("comment")]
    public string? Comment { get; set; }

    /// <summary>
    /// Items starts as an empty list, so a new request serializes "items" as an empty array rather
    /// than null.
    /// </summary>
    [JsonPropertyName("items")]
    public List<BuyerOrderItemReq> Items { get; set; } = new();
}

public sealed class BuyerOrderResponse
{
    [JsonPropertyName("order_id")]
    public string? OrderId { get; set; }

    [JsonPropertyName("global_sign")]
    public string? GlobalSign { get; set; }

    [JsonPropertyName("items_count")]
    public int ItemsCount { get; set; }

    [JsonPropertyName("total_amount")]
    public decimal TotalAmount { get; set; }
}

public sealed class BuyerLocationDto
{
    [JsonPropertyName("buyer_location_id")]
    public string? BuyerLocationId { get; set; }

    [JsonPropertyName("address")]
    public string? Address { get; set; }

    [JsonPropertyName("code")]
    public string? Code { get; set; }

    /// <summary>
    /// IsDefault is false when the "is_default" key is missing.
    /// </summary>
    [JsonPropertyName("is_default")]
    public bool IsDefault { get; set; }

    /// <summary>Label for lists: the address.</summary>
    public override string ToString() => Address ?? "";
}

/*
 * Builds the buyer's order list by merging local drafts from DraftStore with server orders rebuilt
 * from a two-year buyer report, and acts on the selected entry: a draft can be sent or deleted,
 * and a sent order's DBF invoice can be fetched. LoadAsync rebuilds Orders from scratch on each
 * call, drafts first and then server orders newest first, and selects the first entry. The
 * commands share SelectedOrder, Busy and Status. Sending and deleting reload the list and only
 * then write their own status text. Plain row types, a placeholder page model and an editable
 * offer row wrapping a price item sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gardador.Core;

namespace Gardador.Avalonia.ViewModels;

/// <summary>
/// Заказы покупателя: загруженные с бэкенда + локальные черновики.
/// Черновик можно отправить на бэкенд или удалить.
/// </summary>
public partial class OrdersViewModel : ViewModelBase
{
    private readonly ApiClient _api = new();

    /// <summary>
    /// The collection object is never replaced, only cleared and refilled, so views bound to it
    /// stay attached.
    /// </summary>
    public ObservableCollection<OrderSummary> Orders { get; } = [];

    [ObservableProperty] private OrderSummary? _selectedOrder;
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private string? _status;

    public OrdersViewModel()
    {
        // The token is set before the first load. The load started here is not awaited, so its
        // errors surface only through Status, which LoadAsync sets in its own catch.
        _api.SetToken(Session.Current.Token);
        if (Session.Current.IsAuthenticated) _ = LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        Status = null;
        try
        {
            Busy = true;
            // If the server call below throws, the drafts added before it stay in the list, so the
            // user sees drafts only, with the error in Status.
            Orders.Clear();
            // 1) черновики
            foreach (var d in DraftStore.All)
            {
                Orders.Add(FromDraft(d));
            }

            // 2) с бэкенда — история за два года
            foreach (var o in await ServerOrdersAsync(_api)) Orders.Add(o);
            // The first entry is a draft whenever any draft exists, because drafts are added
            // first.
            SelectedOrder = Orders.FirstOrDefault();
        }
        catch (Exception ex) { Status = ex.Message; }
        finally { Busy = false; }
    }

    /// <summary>Отправляет выбранный черновик на бэкенд. Работает только для черновиков.</summary>
    [RelayCommand]
    private async Task SendDraftAsync()
    {
        var o = SelectedOrder;
        // Only drafts can be sent, so server orders and an empty selection return before Status or
        // Busy change.
        if (o == null || !o.IsDraft) return;
        Status = null;
        try
        {
            Busy = true;
            var req = BuildRequest(o);
            var res = await _api.CreateOrderAsync(req);
            // The draft is removed only after CreateOrderAsync returns. If the call throws, the
            // draft stays and can be sent again.
            if (o.DraftId != null) DraftStore.Remove(o.DraftId);
            // When the response has no GlobalSign, the OrderId is shown in its place.
            var done = $"✓ Заказ {res.GlobalSign ?? res.OrderId} отправлен ({res.ItemsCount} поз., {res.TotalAmount:N2}).";
            // Reloading clears Status, so the success text is set after the reload.
            await LoadAsync();
            Status = done;
        }
        catch (Exception ex) { Status = "Ошибка отправки: " + ex.Message; }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task DeleteDraftAsync()
    {
        var o = SelectedOrder;
        // A draft without a DraftId cannot be removed from DraftStore, so the command does nothing
        // for it.
        if (o == null || !o.IsDraft || o.DraftId == null) return;
        DraftStore.Remove(o.DraftId);
        await LoadAsync();
        Status = "Черновик удалён.";
    }

    /// <summary>
    /// Suppliers are deduplicated and blanks are dropped, so items with suppliers "A", "", "A", "B"
    /// give "A, B". Rows keep SupplierPriceId and Barcode because BuildRequest needs them. Code
    /// stays empty.
    /// </summary>
    internal static OrderSummary FromDraft(DraftOrder d) => new()
    {
        Date = d.CreatedAt.ToString("dd.MM.yyyy"),
        Number = d.Number,
        Supplier = string.Join(", ", d.Items.Select(i => i.Supplier).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct()),
        Location = d.LocationAddress ?? "",
        Status = "Не отправлен",
        ItemsCount = d.ItemsCount,
        Sum = d.Total,
        Items = new ObservableCollection<OrderItemRow>(d.Items.Select(i => new OrderItemRow
        {
            Name = i.Name, Qty = i.Qty, Price = i.Price, Sum = i.LineSum,
            SupplierPriceId = i.SupplierPriceId, Barcode = i.Barcode
        })),
        IsDraft = true, DraftId = d.Id,
        LocationId = d.LocationId, Comment = d.Comment
    };

    /// <summary>Server orders of the last two years, one per OrderId (OrdersViewModel, InvoicesViewModel).</summary>
    internal static async Task<List<OrderSummary>> ServerOrdersAsync(ApiClient api)
    {
        var to = DateTime.Today;
        // The window runs from 24 months before today up to today.
        var from = to.AddMonths(-24);
        var lines = await api.GetBuyerReportAsync(from, to);
        // The report has one line per item, so grouping by OrderId gives one summary per order.
        // Orders are sorted by the first line's date, newest first, and a missing date sorts last
        // as DateTime.MinValue. For example, lines with sums 10, 20 and 5.5 give ItemsCount 3 and
        // Sum 35.5.
        return lines.GroupBy(l => l.OrderId).OrderByDescending(x => x.First().OrderDate ?? DateTime.MinValue)
            .Select(g =>
            {
                // The header fields (date, number, location and status) come from the group's
                // first line only.
                var first = g.First();
                return new OrderSummary
                {
                    Date = first.OrderDate?.ToLocalTime().ToString("dd.MM.yyyy") ?? "",
                    Number = first.GlobalSign ?? "",
                    Supplier = string.Join(", ", g.Select(x => x.Supplier).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct()),
                    Location = first.Location ?? "",
                    Status = first.Status ?? "",
                    ItemsCount = g.Count(),
                    Sum = g.Sum(x => x.Sum),
                    Items = new ObservableCollection<OrderItemRow>(g.Select(l => new OrderItemRow
                    {
                        Name = l.ItemName ?? "", Code = l.ItemCode ?? "",
                        Qty = l.Qty, Price = l.UnitPrice, Sum = l.Sum
                    })),
                    OrderId = g.Key
                };
            }).ToList();
    }

    /// <summary>The "EX-" number reserved by the server is sent as the global sign.</summary>
    internal static BuyerOrderCreateRequest BuildRequest(OrderSummary o) => new()
    {
        GlobalSign = o.Number.StartsWith("EX-", StringComparison.OrdinalIgnoreCase) ? o.Number : null,
        LocationId = o.LocationId,
        Comment = o.Comment,
        Items = o.Items.Select(i => new BuyerOrderItemReq
        {
            SupplierPriceId = i.SupplierPriceId ?? "",
            Qty = (double)i.Qty,
            ItemName = i.Name,
            Barcode = i.Barcode
        }).ToList()
    };

    /// <summary>Скачивает DBF-накладную по выбранному (уже отправленному) заказу.</summary>
    public async Task<InvoiceDbfResult?> FetchInvoiceAsync()
    {
        var o = SelectedOrder;
        // Drafts and orders without an OrderId return null without touching Status. A failed call
        // also returns null, but it sets Status, so callers tell the two cases apart through
        // Status.
        if (o == null || o.IsDraft || string.IsNullOrEmpty(o.OrderId)) return null;
        Status = null;
        try
        {
            Busy = true;
            return await _api.GetInvoiceDbfAsync(o.OrderId);
        }
        catch (Exception ex) { Status = "Ошибка: " + ex.Message; return null; }
        finally { Busy = false; }
    }
}

/// <summary>Заказ в списке: локальный черновик или заказ с сервера.</summary>
public class OrderSummary
{
    public string Date { get; set; } = "";
    public string Number { get; set; } = "";
    public string Supplier { get; set; } = "";
    public string Location { get; set; } = "";
    public string Status { get; set; } = "";
    public int ItemsCount { get; set; }
    public decimal Sum { get; set; }
    public ObservableCollection<OrderItemRow> Items { get; set; } = new();
    /// <summary>
    /// IsDraft decides which commands apply. Drafts carry DraftId, LocationId and Comment, while
    /// server orders carry OrderId.
    /// </summary>
    public bool IsDraft { get; set; }
    public string? DraftId { get; set; }
    public string? LocationId { get; set; }
    public string? Comment { get; set; }
    public string? OrderId { get; set; }
    /// <summary>Заголовок карточки заказа.</summary>
    public string Title => (IsDraft ? "Черновик " : "Заказ ") + Number;
}

public class OrderItemRow
{
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    public decimal Qty { get; set; }
    public decimal Price { get; set; }
    public decimal Sum { get; set; }
    public string? SupplierPriceId { get; set; }
    public string? Barcode { get; set; }
}

/// <summary>
/// Shows the caller's title and description together with a fixed note.
/// </summary>
public class PlaceholderPageViewModel : ViewModelBase
{
    public string Title { get; }
    public string Description { get; }
    public string Note { get; } = "Раздел портируется на Avalonia. Пока доступен в WinForms-клиенте.";

    public PlaceholderPageViewModel(string title, string description)
    {
        Title = title;
        Description = description;
    }
}

/// <summary>Строка конкурентного предложения — оборачивает PriceItem под биндинги грида.</summary>
public partial class OfferRow : ObservableObject
{
    /// <summary>
    /// The display properties read through Source on each get and raise no change notifications.
    /// Only OrderQty notifies.
    /// </summary>
    public PriceItem Source { get; }

    public string DrugName => Source.DrugName;
    public string SupplierName => Source.SupplierName;
    public decimal Price => Source.Price;
    public decimal Quantity => Source.Quantity;
    public string? Expiry => FormatExpiry(Source.ExpiryDate);

    /// <summary>Количество для заказа — редактируемое поле.</summary>
    [ObservableProperty] private decimal _orderQty = 1m;

    public OfferRow(PriceItem src) => Source = src;

    private static string? FormatExpiry(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Бэкенд может отдать как ISO ("2025-01-01"), так и уже готовую строку MM.yyyy.
        if (!DateTime.TryParse(raw, out var dt)) return raw;
        return dt.ToString("MM.yyyy");
    }
}

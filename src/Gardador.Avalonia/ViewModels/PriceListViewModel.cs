/*
 * Lets a buyer browse supplier prices and collect an order. On creation it subscribes to the
 * shared cart and, for an authenticated session, loads price lists and delivery locations. Loading
 * the price lists picks a default list and then runs one search. Each search rebuilds `_indexed`,
 * a list of items tagged with a base name and a dosage. Choosing a base name lists its dosages,
 * and choosing a dosage lists its offers from cheapest to dearest. Selected offers go into the
 * cart, and saving turns the cart into an unsent draft in `DraftStore`.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gardador.Core;

namespace Gardador.Avalonia.ViewModels;

public partial class PriceListViewModel : ViewModelBase
{
    /// <summary>
    /// Label for items with no dosage. It can never collide with a real dosage, because
    /// `DosageRegex` matches only text that starts with a digit.
    /// </summary>
    private const string EmptyMgDisplay = "(без МГ)";

    // Общая корзина приложения: заполняется здесь, сохраняется в «Заказы»
    // (DraftStore), затем заказ отправляется в Gardador из «Заказов».
    public ObservableCollection<CartItem> Cart => _cart.Items;
    private readonly ApiClient _api = new();
    private readonly CartService _cart = CartService.Instance;

    public ObservableCollection<string> BaseNames { get; } = new();
    public ObservableCollection<string> MgOptions { get; } = new();
    public ObservableCollection<OfferRow> Offers { get; } = new();
    public ObservableCollection<BuyerLocationDto> Locations { get; } = new();
    public ObservableCollection<BuyerPriceListDto> MyPriceLists { get; } = new();

    public PriceListViewModel()
    {
        _api.SetToken(Session.Current.Token);
        // The cart is shared, so it may already hold items; the immediate `Recalc()` shows the
        // current total before any change event fires.
        _cart.Changed += Recalc;
        Recalc();
        if (Session.Current.IsAuthenticated)
        {
            _ = LoadPriceListsAsync();   // «Все прайсы» + активные мои прайсы
            _ = LoadLocationsAsync();
        }
    }

    private async Task LoadPriceListsAsync()
    {
        List<BuyerPriceListDto> lists;
        // If the request fails, only «Все прайсы» remains, and the search runs with a null price
        // list id.
        try { lists = await _api.GetBuyerPriceListsAsync(); }
        catch { lists = new(); }
        MyPriceLists.Clear();
        MyPriceLists.Add(new BuyerPriceListDto { PriceListId = null, Name = "Все прайсы" });
        foreach (var p in lists)
        {
            MyPriceLists.Add(p);
        }

        // With exactly one list, that list (index 1) is selected and the selector stays hidden.
        // With zero or two or more lists, «Все прайсы» at index 0 is selected.
        HasMultiplePriceLists = lists.Count > 1;
        // Setting `SelectedPriceList` would normally start a search in
        // `OnSelectedPriceListChanged`; the flag blocks that, so only the explicit `SearchAsync`
        // below runs.
        _suppressPriceListSearch = true;
        SelectedPriceList = lists.Count == 1 ? MyPriceLists[1]
            : MyPriceLists[0];
        _suppressPriceListSearch = false;
        await SearchAsync();
    }

    private void Recalc() => CartTotal = _cart.Total;

    private async Task LoadLocationsAsync()
    {
        try
        {
            var locs = await _api.GetBuyerLocationsAsync();
            Locations.Clear();
            foreach (var l in locs) Locations.Add(l);

            // Selecting a location clears nothing else; `_locationsError` stays null on success,
            // so later searches show no location message.
            SelectedLocation = PickLocation(Locations);
        }
        catch (Exception ex) { Status = _locationsError = ex.Message; }
    }

    /// <summary>
    /// Preference order is the remembered location id, then the location flagged as default, then
    /// the first one; an empty list gives null.
    /// </summary>
    internal static BuyerLocationDto? PickLocation(IList<BuyerLocationDto> locations)
    {
        // Своя площадка заказа запоминается: сначала она, иначе «основная».
        var savedId = SettingsStore.Current.DefaultLocationId;
        return locations.FirstOrDefault(l => l.BuyerLocationId == savedId)
               ?? locations.FirstOrDefault(l => l.IsDefault)
               ?? locations.FirstOrDefault();
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // A failed consignee list stays in view; the start-up search must not wipe it.
        Status = _locationsError;
        try
        {
            Busy = true;
            var payload = await _api.GetPriceSummaryAsync(Search, 500_000, 0,
                SelectedPriceList?.PriceListId);
            // A null summary counts as empty, so every selection list is cleared rather than left
            // stale.
            RebuildIndex(payload.Summary ?? new List<PriceItem>());
            Total = payload.TotalDrugs;
        }
        catch (Exception ex) { Status = ex.Message; }
        finally { Busy = false; }
    }

    /// <summary>
    /// One entry per usable price item, with its base name and dosage computed once, so the
    /// selection handlers only filter this list.
    /// </summary>
    private readonly List<(PriceItem Item, string Base, string Mg)> _indexed = new();

    private void RebuildIndex(List<PriceItem> items)
    {
        _indexed.Clear();
        foreach (var it in items)
        {
            var mg = ExtractDosage(it.DrugName);
            var baseName = BuildBaseName(it.DrugName, it.TradeName, mg);
            // The base name is blank only when both the trade name and the drug name are blank;
            // such items are dropped.
            if (string.IsNullOrWhiteSpace(baseName)) continue;
            _indexed.Add((it, baseName, mg));
        }

        // Clearing the selection first also runs `OnSelectedBaseNameChanged` when the value
        // changes, so no offer from the old index survives.
        SelectedBaseName = null;
        MgOptions.Clear();
        Offers.Clear();
        SelectedOffer = null;

        // Names that differ only in case become one entry, and the first spelling seen is kept.
        var bases = _indexed.Select(x => x.Base).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        BaseNames.Clear();
        foreach (var n in bases) BaseNames.Add(n);
    }

    /// <summary>
    /// Matches a number with an optional dot or comma fraction, optional spaces, then a unit; for
    /// example, "Парацетамол 500 мг табл." yields "500 мг".
    /// </summary>
    private static readonly Regex DosageRegex = new(
        @"(\d+(?:[.,]\d+)?\s*(?:мг|мкг|г|мл|МЕ|ме)\b)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    internal static string ExtractDosage(string? drugName)
    {
        if (string.IsNullOrWhiteSpace(drugName)) return string.Empty;
        var m = DosageRegex.Match(drugName);
        // Only the first match is used, so a name that lists two strengths is grouped by the first
        // one.
        return m.Success ? m.Value.Trim() : string.Empty;
    }

    internal static string BuildBaseName(string? drugName, string? tradeName, string dosage)
    {
        // A non-blank trade name wins outright and the dosage is ignored.
        if (!string.IsNullOrWhiteSpace(tradeName)) return tradeName.Trim();
        var s = drugName ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(dosage))
        {
            var i = s.IndexOf(dosage, StringComparison.OrdinalIgnoreCase);
            // Only the first occurrence of the dosage is removed, case-insensitively.
            if (i >= 0) s = s.Remove(i, dosage.Length);
        }
        // For example, "Парацетамол 500 мг" with dosage "500 мг" becomes "Парацетамол ", which
        // trims to "Парацетамол"; the character trim applies only at the ends.
        s = Regex.Replace(s, @"\s{2,}", " ").Trim(' ', ',', '-', '.', ';');
        // If nothing is left, as with a drug name of just "500 мг", the trimmed full drug name is
        // used.
        return string.IsNullOrWhiteSpace(s) ? (drugName ?? string.Empty).Trim() : s;
    }

    partial void OnSelectedPriceListChanged(BuyerPriceListDto? value)
    {
        if (_suppressPriceListSearch) return;
        _ = SearchAsync();
    }

    partial void OnSelectedBaseNameChanged(string? value)
    {
        // Setting `SelectedMg` to null also clears the offers through `OnSelectedMgChanged`, so
        // dependent lists never mix old and new base names.
        MgOptions.Clear();
        Offers.Clear();
        SelectedOffer = null;
        SelectedMg = null;
        if (string.IsNullOrEmpty(value)) return;

        foreach (var mg in _indexed
            .Where(x => string.Equals(x.Base, value, StringComparison.OrdinalIgnoreCase))
            .Select(x => string.IsNullOrEmpty(x.Mg) ? EmptyMgDisplay : x.Mg)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(m => m, StringComparer.OrdinalIgnoreCase))
        {
            MgOptions.Add(mg);
        }

        // Selecting the only dosage also fills `Offers` at once through `OnSelectedMgChanged`.
        if (MgOptions.Count == 1) SelectedMg = MgOptions[0];   // единственный МГ — сразу показываем
    }

    partial void OnSelectedMgChanged(string? value)
    {
        Offers.Clear();
        SelectedOffer = null;
        if (string.IsNullOrEmpty(SelectedBaseName) || string.IsNullOrEmpty(value)) return;

        // Turns the display label back into the empty dosage stored in `_indexed`.
        var wantMg = string.Equals(value, EmptyMgDisplay, StringComparison.Ordinal) ? "" : value;
        // Offers are sorted by price in ascending order, so `FirstOrDefault` below picks the
        // cheapest one.
        foreach (var o in _indexed
            .Where(x => string.Equals(x.Base, SelectedBaseName, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(x.Mg, wantMg, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.Item.Price)
            .Select(x => new OfferRow(x.Item)))
        {
            Offers.Add(o);
        }

        SelectedOffer = Offers.FirstOrDefault();   // само выбираем дешевейшее загруженное
    }

    // «В заказ» — из выбранного предложения (OrderQty), без модалок и переключения.
    [RelayCommand]
    private void AddToOrder() => AddSelectedOffer();
    public void AddSelectedOffer()
    {
        if (SelectedOffer is null) { Status = "Выберите предложение в списке."; return; }
        // A quantity of zero or below is treated as 1. Afterwards the row's quantity is reset to 1
        // so the next add starts fresh.
        var qty = SelectedOffer.OrderQty <= 0 ? 1 : SelectedOffer.OrderQty;
        _cart.Add(SelectedOffer.Source, qty);
        SelectedOffer.OrderQty = 1;
        Status = null;
    }

    [RelayCommand]
    private void RemoveFromCart(CartItem? item) => _cart.Remove(item);

    // «Сохранить в заказы»: заказ попадает в раздел «Заказы» (DraftStore)
    // неотправленным.
    [RelayCommand]
    private async Task SaveDraftAsync()
    {
        // Empty carts are refused before any server call is made.
        if (_cart.Count == 0) { Status = "Заказ пуст — добавьте позиции."; return; }
        // Without the consignee list the draft would go to whatever address the server defaults to.
        if (SelectedLocation is null && _locationsError is not null) { Status = "Заказ не сохранён: " + _locationsError; return; }
        try
        {
            Busy = true;
            // A blank server number falls back to local time; for example, 14:05:09 gives
            // "ЧРН-140509".
            var sign = await _api.NextGlobalSignAsync();
            var draft = new DraftOrder
            {
                Number = string.IsNullOrWhiteSpace(sign) ? $"ЧРН-{DateTime.Now:HHmmss}" : sign,
                LocationId = SelectedLocation?.BuyerLocationId,
                LocationAddress = SelectedLocation?.Address,
                Comment = string.IsNullOrWhiteSpace(Comment) ? null : Comment.Trim(),
                Items = Cart.Select(c => new DraftItem
                {
                    SupplierPriceId = c.Source.SupplierPriceId ?? "",
                    Name = c.Name, Supplier = c.Supplier,
                    Barcode = c.Source.Barcode, Price = c.Price, Qty = c.Qty
                }).ToList()
            };
            // The cart and comment are cleared only after `DraftStore.Add` returns, so if saving
            // throws, the cart stays intact.
            DraftStore.Add(draft);
            _cart.Clear();
            Comment = "";
            Status = $"Заказ сохранён: {draft.Number} → раздел «Заказы» (не отправлен).";
        }
        catch (Exception ex) { Status = "Ошибка сохранения: " + ex.Message; }
        finally { Busy = false; }
    }

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private BuyerPriceListDto? _selectedPriceList;   // «Все прайсы» / конкретный прайс
    [ObservableProperty] private bool _hasMultiplePriceLists;             // селектор виден только при 2+ прайсах
    private bool _suppressPriceListSearch;                                // при стартовой выборке — один поиск после загрузки
    private string? _locationsError;                                      // why the consignee list did not load
    [ObservableProperty] private string? _selectedBaseName;
    [ObservableProperty] private string? _selectedMg;
    [ObservableProperty] private OfferRow? _selectedOffer;
    [ObservableProperty] private string _comment = "";
    [ObservableProperty] private BuyerLocationDto? _selectedLocation;   // Площадка доставки заказа
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private string? _status;
    /// <summary>
    /// Set from `TotalDrugs` in the search payload, not from the number of indexed rows.
    /// </summary>
    [ObservableProperty] private int _total;
    [ObservableProperty] private decimal _cartTotal;
}

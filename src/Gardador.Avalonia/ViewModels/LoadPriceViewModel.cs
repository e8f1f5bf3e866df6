/*
 * Downloads the whole price into the static PriceCache page by page, and lists the buyer's price
 * lists. The constructor sets the session token, shows the cache state and, when logged in, loads
 * the lists in the background; LoadAsync is the bound command that fills the cache and refreshes
 * the hint.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gardador.Core;

namespace Gardador.Avalonia.ViewModels;

/// <summary>«Загрузить»: полный прайс с сервера в PriceCache.</summary>
public partial class LoadPriceViewModel : ViewModelBase
{
    private readonly ApiClient _api = new();

    /// <summary>Позиций за один запрос.</summary>
    public int PageSize { get; set; } = 1000;

    public ObservableCollection<BuyerPriceListDto> PriceLists { get; } = new();

    [ObservableProperty] private string _hintText = "";
    [ObservableProperty] private string _priceListsTitle = "Ваши прайсы";
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string? _progressText;
    [ObservableProperty] private string? _resultMessage;

    public LoadPriceViewModel()
    {
        _api.SetToken(Session.Current.Token);
        UpdateHint();
        if (Session.Current.IsAuthenticated) _ = LoadListsAsync();
    }

    /// <summary>
    /// Reads PriceCache directly, so it reflects any load, including one made from another screen
    /// before this view model was built.
    /// </summary>
    private void UpdateHint() => HintText = PriceCache.LoadedAt is { } at
        ? $"Прайс загружен {at:dd.MM.yyyy HH:mm}, позиций: {PriceCache.Items.Count}."
        : "Прайс ещё не загружался.";

    private async Task LoadListsAsync()
    {
        try
        {
            var lists = await _api.GetBuyerPriceListsAsync();
            PriceLists.Clear();
            foreach (var p in lists) PriceLists.Add(p);
            PriceListsTitle = $"Ваши прайсы ({lists.Count})";
        }
        catch (Exception ex) { ResultMessage = ex.Message; }
    }

    /// <summary>Pages through the summary until total_drugs items are in; a failure keeps the cache.</summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        ResultMessage = null;
        Progress = 0;
        ProgressText = "Загрузка…";
        try
        {
            // Set inside try so the finally block clears it on every outcome.
            IsLoading = true;
            var items = new List<PriceItem>();
            int total;
            do
            {
                // The offset is the count gathered so far, so each request continues where the
                // last page ended; e.g. total 2500 with PageSize 1000 asks at offsets 0, 1000 and
                // 2000.
                var page = await _api.GetPriceSummaryAsync(null, PageSize, items.Count);
                var got = page.Summary ?? new List<PriceItem>();
                items.AddRange(got);
                total = page.TotalDrugs;
                // A total of zero or less shows 100 to avoid dividing by zero; Min keeps the bar
                // at 100 if the server sends more than it reported, e.g. 2600 items of 2500.
                Progress = total <= 0 ? 100 : Math.Min(100, items.Count * 100.0 / total);
                ProgressText = $"Загружено {items.Count} из {total}";
                // An empty page ends the loop even below total, so a shrinking or miscounted price
                // can't make it request forever.
                if (got.Count == 0) break;
            } while (items.Count < total);
            Progress = 100;
            // Built in a local list and swapped in with one assignment, so readers of PriceCache
            // see either the old list or the complete new one.
            PriceCache.Items = items;
            PriceCache.LoadedAt = DateTime.Now;
            ResultMessage = $"Прайс загружен: {items.Count} позиций.";
            UpdateHint();
        }
        catch (Exception ex) { ResultMessage = "Не удалось загрузить прайс: " + ex.Message; }
        finally { IsLoading = false; }
    }
}

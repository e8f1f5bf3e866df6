/*
 * Shows the unsent drafts kept in DraftStore and sends them one at a time or all at once. Load
 * rebuilds the list, count, total and empty flag from DraftStore and runs after each send or
 * delete. Sending turns a draft into a request through OrdersViewModel.FromDraft and BuildRequest
 * on an ApiClient carrying the session token.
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

/// <summary>«Отправить»: неотправленные черновики из DraftStore.</summary>
public partial class SendOrderViewModel : ViewModelBase
{
    private readonly ApiClient _api = new();

    public ObservableCollection<DraftOrder> Drafts { get; } = new();

    [ObservableProperty] private int _count;
    [ObservableProperty] private decimal _total;
    [ObservableProperty] private bool _isEmpty = true;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _errorText;

    public SendOrderViewModel()
    {
        _api.SetToken(Session.Current.Token);
        Load();
    }

    [RelayCommand]
    private void Load()
    {
        Drafts.Clear();
        foreach (var d in DraftStore.All) Drafts.Add(d);
        Count = Drafts.Count;
        // Sums each draft's own Total; with no drafts the sum is 0.
        Total = Drafts.Sum(d => d.Total);
        IsEmpty = Count == 0;
    }

    [RelayCommand]
    private async Task SendAsync(DraftOrder? draft)
    {
        if (draft is null) return;
        await RunAsync(new[] { draft });
    }

    [RelayCommand]
    private void Delete(DraftOrder? draft)
    {
        if (draft is null) return;
        DraftStore.Remove(draft.Id);
        Load();
    }

    /// <summary>Each draft in turn; those that failed stay.</summary>
    [RelayCommand]
    private Task SendAllAsync() => RunAsync(Drafts.ToList());

    private async Task RunAsync(IEnumerable<DraftOrder> drafts)
    {
        ErrorText = null;
        var errors = new List<string>();
        try
        {
            IsBusy = true;
            foreach (var d in drafts)
            {
                try
                {
                    await _api.CreateOrderAsync(OrdersViewModel.BuildRequest(OrdersViewModel.FromDraft(d)));
                    // Removed only after the server accepted the order.
                    DraftStore.Remove(d.Id);
                }
                catch (Exception ex) { errors.Add($"{d.Number}: {ex.Message}"); }
            }
        }
        finally
        {
            IsBusy = false;
            // Reloading in finally keeps the list in step with the drafts already removed, even if
            // the loop ended early.
            Load();
        }
        // Set after Load so the message stays; e.g. two failures give "Не отправлены: N1: text;
        // N2: text".
        if (errors.Count > 0) ErrorText = "Не отправлены: " + string.Join("; ", errors);
    }
}

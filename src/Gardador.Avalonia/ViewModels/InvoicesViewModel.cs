/*
 * Lists the user's sent orders and fetches the DBF invoice of the selected one. The constructor
 * puts the session token on its own ApiClient and starts loading without awaiting; rows come from
 * OrdersViewModel.ServerOrdersAsync, and errors go to ErrorText instead of propagating.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Gardador.Core;

namespace Gardador.Avalonia.ViewModels;

/// <summary>«Накладные»: отправленные заказы и их DBF-накладные.</summary>
public partial class InvoicesViewModel : ViewModelBase
{
    private readonly ApiClient _api = new();

    public ObservableCollection<OrderSummary> Rows { get; } = new();

    [ObservableProperty] private OrderSummary? _selectedRow;
    [ObservableProperty] private string? _status;
    [ObservableProperty] private string? _errorText;

    public InvoicesViewModel()
    {
        _api.SetToken(Session.Current.Token);
        if (Session.Current.IsAuthenticated) _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            foreach (var o in await OrdersViewModel.ServerOrdersAsync(_api)) Rows.Add(o);
            SelectedRow = Rows.FirstOrDefault();
            // The empty-list message is set only after a successful load; on failure Status stays
            // null and ErrorText holds the message.
            if (Rows.Count == 0) Status = "Отправленных заказов нет.";
        }
        catch (Exception ex) { ErrorText = ex.Message; }
    }

    /// <summary>DBF of the selected order; null without a selection or on an error.</summary>
    public async Task<InvoiceDbfResult?> FetchInvoiceAsync()
    {
        var o = SelectedRow;
        // An order without an OrderId can't be fetched, so it gives null the same way as no
        // selection, and leaves ErrorText untouched.
        if (o is null || string.IsNullOrEmpty(o.OrderId)) return null;
        ErrorText = null;
        try
        {
            return await _api.GetInvoiceDbfAsync(o.OrderId);
        }
        catch (Exception ex) { ErrorText = ex.Message; return null; }
    }
}

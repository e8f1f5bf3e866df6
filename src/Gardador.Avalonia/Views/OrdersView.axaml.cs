/*
 * Handles a button click that asks the view model for an invoice. If no file was produced, it
 * shows the returned message in a dialog; otherwise it opens a save picker and writes the returned
 * bytes to the chosen file. Outcomes and exceptions from fetching or writing are reported through
 * the view model's Status text.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Gardador.Avalonia.ViewModels;
using Gardador.Core;

namespace Gardador.Avalonia.Views;

public partial class OrdersView : UserControl
{
    public OrdersView()
    {
        InitializeComponent();
    }

    private async void GetInvoice_Click(object? sender, RoutedEventArgs e)
    {
        var vm = DataContext as OrdersViewModel;
        // Without an OrdersViewModel as DataContext the click does nothing.
        if (vm is null) return;

        // 1) Запросить накладную
        InvoiceDbfResult? result;
        try
        {
            result = await vm.FetchInvoiceAsync();
        }
        catch (Exception ex)
        {
            vm.Status = $"Ошибка: {ex.Message}";
            return;
        }

        // A null result ends the handler with no dialog or status change.
        if (result is null) return;

        // 2) Накладная не сформирована — информируем
        if (!result.HasFile)
        {
            await MessageDialog.ShowAsync(this, "Накладная",
                result.Message ?? "Накладная недоступна.");
            return;
        }

        // 3) Диалог сохранения
        var top = TopLevel.GetTopLevel(this);
        // The save picker is reached through the top-level window's StorageProvider, so a control
        // not attached to one saves nothing.
        if (top is null) return;

        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Сохранить накладную",
            SuggestedFileName = result.FileName ?? "Накладная.dbf",
            DefaultExtension = "dbf",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("Файл DBF") { Patterns = new[] { "*.dbf" } }
            }
        });

        // A null file means the picker was cancelled, and the status is left unchanged.
        if (file is null) return;

        // 4) Записать байты
        try
        {
            // await using disposes the stream after the write, including when it throws.
            await using var stream = await file.OpenWriteAsync();
            await stream.WriteAsync(result.Content);
            vm.Status = $"Накладная сохранена: {file.Name}";
        }
        catch (Exception ex)
        {
            vm.Status = $"Не удалось сохранить файл: {ex.Message}";
        }
    }
}

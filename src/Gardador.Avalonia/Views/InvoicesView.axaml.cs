/*
 * Fetches an invoice file through the view model, shows a dialog when it has no file, otherwise
 * lets the user pick a DBF save location and writes the bytes there. Fetch and write errors go to
 * the view model's Status text; a null result, no top-level window or a cancelled picker end
 * quietly.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Gardador.Avalonia.ViewModels;
using Gardador.Core;

namespace Gardador.Avalonia.Views;

public partial class InvoicesView : UserControl
{
    public InvoicesView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Does nothing unless DataContext is an InvoicesViewModel, which supplies both the fetch and
    /// Status.
    /// </summary>
    private async void GetInvoice_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not InvoicesViewModel vm)
        {
            return;
        }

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
        if (result is null)
        {
            return;
        }

        if (!result.HasFile)
        {
            await MessageDialog.ShowAsync(this, "Накладная", result.Message ?? "Накладная недоступна.");
            return;
        }

        // The save picker comes from the control's top-level window, so without one nothing can be
        // saved.
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            return;
        }

        var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Сохранить накладную",
            SuggestedFileName = result.FileName ?? "Накладная.dbf",
            DefaultExtension = "dbf",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("Файл DBF") { Patterns = new[] { "*.dbf" } }
            }
        });
        // Null means the user cancelled the picker.
        if (file is null)
        {
            return;
        }

        try
        {
            // await using closes the stream even when WriteAsync throws.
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

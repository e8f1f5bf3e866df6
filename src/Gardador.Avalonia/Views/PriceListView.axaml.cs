/*
 * Turns key presses in the price list into order quantities. Digits typed while the offers grid
 * has a row selected build that row's OrderQty, Backspace removes its last digit, and Enter adds
 * the selection through PriceListViewModel.AddSelectedOffer. The same Enter action works in the
 * quantity box. _typingRow tracks which row is being typed into.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Gardador.Avalonia.ViewModels;

namespace Gardador.Avalonia.Views;

public partial class PriceListView : UserControl
{
    /// <summary>Строка, в которую сейчас «печатают» цифрой (для режима ввода с клавиатуры).</summary>
    private OfferRow? _typingRow;

    public PriceListView()
    {
        InitializeComponent();

        // Tunneling handlers run before the grid and quantity box process the key themselves, so
        // handled digits and Enter never reach their default behavior.
        if (this.FindControl<DataGrid>("OffersGrid") is { } grid)
            grid.AddHandler(InputElement.KeyDownEvent, OffersGrid_KeyDown,
                RoutingStrategies.Tunnel, handledEventsToo: false);

        if (this.FindControl<NumericUpDown>("QtyBox") is { } qty)
            qty.AddHandler(InputElement.KeyDownEvent, QtyBox_KeyDown,
                RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    // Верх: в поле «Кол-во» Enter = добавить выбранное
    private void QtyBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            (DataContext as PriceListViewModel)?.AddSelectedOffer();
            e.Handled = true;
        }
    }

    // Низ: цифры сразу в строку каталога (числовой ряд и Numpad)
    private void OffersGrid_KeyDown(object? sender, KeyEventArgs e)
    {
        // With no OfferRow selected the key is left unhandled for the grid.
        if (sender is not DataGrid grid || grid.SelectedItem is not OfferRow row) return;

        int digit = DigitFromKey(e.Key);
        if (digit >= 0)
        {
            // The first digit on a newly typed row replaces its quantity instead of appending to
            // it.
            if (!ReferenceEquals(_typingRow, row)) { row.OrderQty = 0; _typingRow = row; }
            decimal newQty = row.OrderQty * 10 + digit;
            // A digit that would exceed 100 000 is dropped: 10001 then 5 gives 100015, so the
            // quantity stays 10001.
            if (newQty <= 100_000) row.OrderQty = newQty;
            e.Handled = true;
            return;
        }

        switch (e.Key)
        {
            case Key.Back:    // стереть последнюю цифру
                // Drops the last digit, e.g. 123 becomes 12; marking the row keeps later digits
                // appending.
                row.OrderQty = Math.Floor(row.OrderQty / 10);
                _typingRow = row;
                e.Handled = true;
                break;
            case Key.Enter:
                (DataContext as PriceListViewModel)?.AddSelectedOffer();
                // Clearing makes the next digit start a fresh quantity, even on the same row.
                _typingRow = null;
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Maps a digit key to its value by offset from D0 or NumPad0, e.g. NumPad7 gives 7; any other
    /// key gives -1.
    /// </summary>
    private static int DigitFromKey(Key k) => k switch
    {
        >= Key.D0 and <= Key.D9 => (int)k - (int)Key.D0,
        >= Key.NumPad0 and <= Key.NumPad9 => (int)k - (int)Key.NumPad0,
        _ => -1
    };
}

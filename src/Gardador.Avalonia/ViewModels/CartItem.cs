/*
 * Wraps a price entry as a cart line with an editable quantity, reading name, supplier and price
 * from that entry. A quantity change notifies bindings about the line sum and raises Changed so
 * the cart can recompute totals.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Gardador.Core;

namespace Gardador.Avalonia.ViewModels
{
    /// <summary>Позиция в корзине.</summary>
    public partial class CartItem : ObservableObject
    {
        public PriceItem Source { get; }

        /// <summary>
        /// Starts at 1. The generated Qty setter calls OnQtyChanged only when the new value differs
        /// from the current one.
        /// </summary>
        [ObservableProperty] private decimal _qty = 1;

        public string Name => Source.DrugName ?? "";
        public string Supplier => Source.SupplierName ?? "";
        public decimal Price => Source.Price;
        public decimal LineSum => Price * Qty;

        /// <summary>Поднимается при любом изменении строки — корзина пересчитывает итоги.</summary>
        public event Action? Changed;

        public CartItem(PriceItem src)
        {
            Source = src;
        }

        partial void OnQtyChanged(decimal value)
        {
            // LineSum is computed and has no setter of its own, so without this notification the
            // displayed sum would stay stale after a quantity edit.
            OnPropertyChanged(nameof(LineSum));
            Changed?.Invoke();
        }
    }
}

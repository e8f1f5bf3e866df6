/*
 * Holds one shared cart of price entries and merges repeat additions of the same supplier price id
 * into one line. Every add, remove or clear raises Changed, as does each quantity edit on a line
 * the cart created. Total and Count are recomputed on each read.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Gardador.Core;

namespace Gardador.Avalonia.ViewModels
{
    /// <summary>
    /// Корзина покупателя — один экземпляр на приложение.
    /// </summary>
    public sealed class CartService
    {
        public static CartService Instance { get; } = new CartService();

        /// <summary>Позиции корзины. Количество можно менять прямо в строке.</summary>
        public ObservableCollection<CartItem> Items { get; } = new();

        /// <summary>Произошло ли любое изменение — для перерисовки итогов.</summary>
        public event Action? Changed;

        public decimal Total => Items.Sum(c => c.LineSum);
        public int Count => Items.Count;

        public void Add(PriceItem? src, decimal qty = 1m)
        {
            // без id поставщика лепить строку бессмысленно — положить будет нечего
            if (src == null || String.IsNullOrEmpty(src.SupplierPriceId)) return;

            // Lines are keyed by supplier price id, so adding the same id with 2 and then 3 leaves
            // one line with Qty 5.
            var existing = Items.FirstOrDefault(c => c.Source.SupplierPriceId == src.SupplierPriceId);
            if (existing != null)
            {
                existing.Qty += qty;
            }
            else
            {
                var item = new CartItem(src) { Qty = qty };
                // Subscribing here lets later quantity edits made directly in the line reach the
                // cart's Changed.
                item.Changed += Raise;
                Items.Add(item);
            }
            Raise();
        }

        public void Remove(CartItem? item)
        {
            if (item == null) return;
            item.Changed -= Raise;
            Items.Remove(item);
            Raise();
        }

        public void Clear()
        {
            // Unsubscribe before clearing so dropped lines can no longer raise this cart's
            // Changed.
            foreach (var c in Items) c.Changed -= Raise;
            Items.Clear();
            Raise();
        }

        private void Raise() => Changed?.Invoke();
    }
}

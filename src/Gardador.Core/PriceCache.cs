namespace Gardador.Core;

/// <summary>Кэш последнего полного прайса в памяти.</summary>
public static class PriceCache
{
    /// <summary>Дата/время последней успешной загрузки.</summary>
    public static DateTime? LoadedAt { get; set; }

    public static List<PriceItem> Items { get; set; } = new();
    /// <summary>
    /// An empty list reads as "no data", even when LoadedAt is set.
    /// </summary>
    public static bool HasData => Items.Count > 0;
}

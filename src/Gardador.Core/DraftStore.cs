/*
 * Keeps deferred cart orders in drafts.json under the user's application-data folder. The list is
 * loaded once, when DraftStore is first used, and every Add or Remove rewrites the whole file.
 * Load and save errors are swallowed: an unreadable file starts an empty list, and a failed write
 * leaves changes only in memory.
 */
using System.Text.Json;

namespace Gardador.Core;

/// <summary>Отложенный заказ из корзины (в файле профиля, между сессиями).</summary>
public sealed class DraftOrder
{
    /// <summary>
    /// A new draft gets a fresh GUID. When loading from JSON, the stored Id overwrites it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Number { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string? LocationId { get; set; }
    public string? LocationAddress { get; set; }
    /// <summary>Свободный комментарий к заказу.</summary>
    public string? Comment { get; set; }
    public List<DraftItem> Items { get; set; } = new();
    public decimal Total => Items.Sum(i => i.LineSum);
    public int ItemsCount => Items.Count;
}

public static class DraftStore
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "GardadorAvalonia");
    private static readonly string File = Path.Combine(Dir, "drafts.json");

    private sealed class Box { public List<DraftOrder> Drafts { get; set; } = new(); }
    /// <summary>
    /// The static initializer loads the file on first access to DraftStore, before any Add, Remove
    /// or All.
    /// </summary>
    private static Box _box = Load();

    public static IReadOnlyList<DraftOrder> All => _box.Drafts;

    private static Box Load()
    {
        try
        {
            // A missing file or JSON "null" gives an empty box. An exception while reading or
            // parsing does the same via the empty catch.
            if (System.IO.File.Exists(File))
                return JsonSerializer.Deserialize<Box>(System.IO.File.ReadAllText(File)) ?? new Box();
        }
        catch { }
        return new Box();
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(_box,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    public static DraftOrder Add(DraftOrder draft)
    {
        // Inserting at index 0 keeps the newest draft first in All and in the saved file.
        _box.Drafts.Insert(0, draft);
        Save();
        return draft;
    }

    public static void Remove(string id)
    {
        // Removes every draft with that Id. An unknown Id changes nothing but still rewrites the
        // file.
        _box.Drafts.RemoveAll(d => d.Id == id);
        Save();
    }
}

/// <summary>Строка отложенного заказа.</summary>
public sealed class DraftItem
{
    public string SupplierPriceId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Supplier { get; set; } = "";
    public string? Barcode { get; set; }
    public decimal Price { get; set; }
    public decimal Qty { get; set; }
    public decimal LineSum => Price * Qty;
}

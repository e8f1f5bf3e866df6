/*
 * Price-list screen tests: search by name, pick a base name and dosage, choose an offer, build a
 * cart and save it as a draft with a consignee and a comment. One test starts its own minimal
 * ASP.NET Core server whose consignee endpoint fails, to check that the error is shown and no
 * draft is written. Another drives the offers DataGrid with headless key presses.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Gardador.Avalonia.ViewModels;
using Gardador.Avalonia.Views;
using Gardador.Core;

namespace Gardador.Tests;

public class PriceListTests
{
    [AvaloniaFact]
    public async Task SearchPickAddAndSaveDraft()
    {
        await TestEnv.LoginAsync();
        TestEnv.ClearDrafts();
        var vm = new PriceListViewModel();
        await TestEnv.Until(() => vm.BaseNames.Count > 0 && vm.SelectedLocation != null);
        Assert.True(vm.HasMultiplePriceLists);

        // With an empty cart, saving only sets a status and writes no draft.
        await vm.SaveDraftCommand.ExecuteAsync(null);
        Assert.Equal("Заказ пуст — добавьте позиции.", vm.Status);
        Assert.Empty(DraftStore.All);

        vm.Search = "аскорб";
        await vm.SearchCommand.ExecuteAsync(null);
        Assert.Equal(new[] { "Аскорбиновая кислота драже №200" }, vm.BaseNames);
        vm.SelectedBaseName = vm.BaseNames[0];
        // With a single dosage the view model fills SelectedMg itself and preselects the first
        // offer; the expected offers come in ascending price order.
        Assert.Equal("50 мг", vm.SelectedMg);
        Assert.Equal(new[] { 57.80m, 62.00m }, vm.Offers.Select(o => o.Price));
        Assert.Same(vm.Offers[0], vm.SelectedOffer);

        // The two adds, with quantities 0 and then 4, must merge into one cart line of 5 at the
        // first offer's price: 5 × 57.80 = 289.00.
        vm.SelectedOffer!.OrderQty = 0;
        vm.AddToOrderCommand.Execute(null);
        vm.SelectedOffer.OrderQty = 4;
        vm.AddToOrderCommand.Execute(null);
        Assert.Equal(5, Assert.Single(vm.Cart).Qty);
        Assert.Equal(5 * 57.80m, vm.CartTotal);

        // Picking the non-default location makes the draft carry loc-1, and the padded comment
        // must be saved trimmed.
        vm.SelectedLocation = vm.Locations.First(l => !l.IsDefault);
        vm.Comment = "  до обеда ";
        await vm.SaveDraftCommand.ExecuteAsync(null);
        var d = Assert.Single(DraftStore.All);
        Assert.StartsWith("EX-", d.Number);
        Assert.Equal("loc-1", d.LocationId);
        Assert.Equal("до обеда", d.Comment);
        Assert.Equal(5, d.Items[0].Qty);
        // A successful save empties the cart and resets the total to zero.
        Assert.Empty(vm.Cart);
        Assert.Equal(0, vm.CartTotal);
    }

    [AvaloniaFact]
    public async Task FailedConsigneeListIsShownAndKeepsTheDraftUnsaved()
    {
        // A server whose consignee list fails (after the search has answered) while the rest works.
        var searched = new TaskCompletionSource();
        // Port 0 lets the OS choose a free port; the real address is read from server.Urls after
        // start.
        var server = WebApplication.Create(new[] { "--urls", "http://127.0.0.1:0" });
        server.MapGet("/api/buyer/price-lists", () => Results.Json(Array.Empty<object>()));
        server.MapGet("/api/supplier-prices/summary", () => { searched.TrySetResult(); return Results.Json(new { summary = Array.Empty<object>(), total_drugs = 0 }); });
        // Awaiting searched.Task holds the 500 back until the summary endpoint has been requested.
        server.MapGet("/api/buyer/locations", async () => { await searched.Task; return Results.StatusCode(500); });
        server.MapGet("/api/buyer/global-sign/next", () => Results.Json(new { global_sign = "EX-900001" }));
        await server.StartAsync();
        await TestEnv.LoginAsync();
        TestEnv.ClearDrafts();
        // The cart gets a line before the view model exists, so saving has something to save and
        // can fail only because the consignees failed to load.
        CartService.Instance.Add(new PriceItem { SupplierPriceId = "sp-101", Price = 10m }, 2);
        // The test relies on the view model taking the base URL when it is constructed; clearing
        // it right after sends other code back to the stub's environment URL.
        SettingsStore.Current.ApiBaseUrl = server.Urls.First();
        var vm = new PriceListViewModel();
        SettingsStore.Current.ApiBaseUrl = null;

        await TestEnv.Until(() => vm.Status != null);
        Assert.Contains("грузополучателей", vm.Status);
        await vm.SaveDraftCommand.ExecuteAsync(null);
        Assert.StartsWith("Заказ не сохранён: ", vm.Status);
        Assert.Empty(DraftStore.All);
        Assert.Single(vm.Cart);
        // Removes the cart line added above, which the failed save left in place.
        TestEnv.ClearDrafts();
        await server.StopAsync();
    }

    [AvaloniaFact]
    public async Task TradeNameGroupsDosages()
    {
        await TestEnv.LoginAsync();
        var vm = new PriceListViewModel();
        await TestEnv.Until(() => vm.BaseNames.Count > 0);
        vm.Search = "нуроф";
        await vm.SearchCommand.ExecuteAsync(null);
        vm.SelectedBaseName = Assert.Single(vm.BaseNames);
        // With several dosages nothing is picked automatically, and no offers are shown until a
        // dosage is chosen.
        Assert.Equal(new[] { "200 мг", "400 мг" }, vm.MgOptions);
        Assert.Null(vm.SelectedMg);
        Assert.Empty(vm.Offers);
        vm.SelectedMg = "400 мг";
        Assert.Equal("sp-202", Assert.Single(vm.Offers).Source.SupplierPriceId);
    }

    [AvaloniaFact]
    public async Task OffersGridTakesDigitsBackspaceAndEnter()
    {
        await TestEnv.LoginAsync();
        TestEnv.ClearDrafts();
        var vm = new PriceListViewModel();
        // A shown window is needed for the DataGrid to take focus and keyboard input on the
        // headless platform.
        var w = new Window { Content = new PriceListView { DataContext = vm }, Width = 1200, Height = 700 };
        w.Show();
        await TestEnv.Until(() => vm.BaseNames.Count > 0);
        vm.SelectedBaseName = vm.BaseNames.First(n => n.StartsWith("Аскорб"));
        var offers = ((PriceListView)w.Content!).FindControl<DataGrid>("OffersGrid")!;
        await TestEnv.Until(() => offers.SelectedItem != null);
        offers.Focus();
        // Digits 1, 2 and 3 type 123 and Backspace drops the last digit, leaving 12 as the offer
        // quantity.
        foreach (var k in new[] { PhysicalKey.Digit1, PhysicalKey.Digit2, PhysicalKey.Digit3, PhysicalKey.Backspace })
            w.KeyPressQwerty(k, RawInputModifiers.None);
        Assert.Equal(12, vm.SelectedOffer!.OrderQty);
        // Enter adds the selected offer to the cart with the typed quantity.
        w.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Assert.Equal(12, Assert.Single(vm.Cart).Qty);
        w.Close();
    }
}

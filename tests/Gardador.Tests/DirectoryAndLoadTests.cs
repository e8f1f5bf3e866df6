/*
 * Headless UI tests for loading the whole price into PriceCache and for the buyer's consignee
 * directory, each logging in against the stub server first. The load tests check paging, progress
 * reporting and that a failed load leaves the cached items exactly as they were; the directory
 * test checks the order of the locations and which one is the default.
 */
using Avalonia.Headless.XUnit;
using Gardador.Avalonia.ViewModels;
using Gardador.Core;

namespace Gardador.Tests;

public class DirectoryAndLoadTests
{
    [AvaloniaFact]
    public async Task LoadPagesThroughTheWholePriceIntoTheCache()
    {
        await TestEnv.LoginAsync();
        // A page size of 5 makes the 14 expected items arrive over several pages (5, 5 and 4), so
        // paging and the distinct-id check below are exercised.
        var vm = new LoadPriceViewModel { PageSize = 5 };
        await TestEnv.Until(() => vm.PriceLists.Count > 0);
        Assert.Equal("Ваши прайсы (2)", vm.PriceListsTitle);

        var progress = new List<double>();
        // Progress values are recorded as they are raised, so the test can require at least three
        // reports, the first one below 100.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.Progress)) progress.Add(vm.Progress); };
        await vm.LoadCommand.ExecuteAsync(null);
        Assert.Equal(14, PriceCache.Items.Count);
        Assert.Equal(14, PriceCache.Items.Select(i => i.SupplierPriceId).Distinct().Count());
        Assert.Equal(100, vm.Progress);
        Assert.True(progress.Count >= 3 && progress[0] < 100);
        Assert.Equal("Прайс загружен: 14 позиций.", vm.ResultMessage);
        Assert.NotNull(PriceCache.LoadedAt);
        Assert.StartsWith("Прайс загружен ", vm.HintText);
    }

    [AvaloniaFact]
    public async Task UnreachableServerLeavesTheCacheAsItWas()
    {
        await TestEnv.LoginAsync();
        var before = PriceCache.Items = new List<PriceItem> { new() { SupplierPriceId = "kept" } };
        // A connection to loopback port 1 is expected to fail; the finally block restores the stub
        // URL because the environment variable is shared by every later test.
        Environment.SetEnvironmentVariable("ELF_API_BASE_URL", "http://127.0.0.1:1");
        try
        {
            var vm = new LoadPriceViewModel();
            await TestEnv.Until(() => vm.ResultMessage != null);
            await vm.LoadCommand.ExecuteAsync(null);
            Assert.StartsWith("Не удалось загрузить прайс: Не удалось выполнить загрузку прайса:", vm.ResultMessage);
            // Same rather than Equal: the failed load must leave the very list instance assigned
            // above in place.
            Assert.Same(before, PriceCache.Items);
            Assert.False(vm.IsLoading);
        }
        finally { Environment.SetEnvironmentVariable("ELF_API_BASE_URL", TestEnv.ApiUrl); }
    }

    [AvaloniaFact]
    public async Task DirectoryListsTheBuyersLocations()
    {
        await TestEnv.LoginAsync();
        var vm = new DirectoryViewModel();
        await TestEnv.Until(() => vm.Locations.Count > 0);
        Assert.Equal(new[] { "loc-1", "loc-2" }, vm.Locations.Select(l => l.BuyerLocationId));
        Assert.True(vm.Locations[1].IsDefault);
        Assert.Equal("Покупатель", vm.RoleLabel);
    }
}

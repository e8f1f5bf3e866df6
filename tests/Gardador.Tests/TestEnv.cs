using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Gardador.Avalonia.ViewModels;
using Gardador.Core;
using Gardador.Stub;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestApplication(typeof(Gardador.Tests.TestEnv))]

namespace Gardador.Tests;

/// <summary>
/// A temp profile and Documents folder, and the stub server on a free loopback port, set up
/// before anything reads them.
/// </summary>
public static class TestEnv
{
    public static string Home { get; } = Path.Combine(Path.GetTempPath(), "gardador-tests-" + Guid.NewGuid().ToString("N"));
    public static string ApiUrl { get; private set; } = "";
    public const string User = "apteka", Password = "apteka123";

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        var app = StubServer.Build(new[] { "--urls", "http://127.0.0.1:0" });
        app.StartAsync().GetAwaiter().GetResult();
        ApiUrl = app.Urls.First();
        Environment.SetEnvironmentVariable("ELF_API_BASE_URL", ApiUrl);
        Environment.SetEnvironmentVariable("ELF_AI_BASE_URL", ApiUrl + "/ai");
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Gardador.Avalonia.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Logs the stub user in and fills Session.Current, as LoginViewModel does.</summary>
    public static async Task LoginAsync(string user = User, string password = Password)
    {
        var res = await new ApiClient().LoginAsync(user, password);
        Session.Current.Token = res.Token;
        Session.Current.Role = res.Role;
        Session.Current.Username = user;
    }

    public static void ClearDrafts()
    {
        foreach (var d in DraftStore.All.ToList()) DraftStore.Remove(d.Id);
        CartService.Instance.Clear();
    }

    /// <summary>Waits for work a view model started by itself.</summary>
    public static async Task Until(Func<bool> done, int ms = 10000)
    {
        for (var t = 0; !done(); t += 20)
        {
            if (t > ms) throw new TimeoutException("condition not met");
            if (Dispatcher.UIThread.CheckAccess()) Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    /// <summary>Saves a draft through the price list the way a user does: search, pick, add, save.</summary>
    public static async Task<DraftOrder> SaveDraftAsync(params (string Search, decimal Qty)[] lines)
    {
        var vm = new PriceListViewModel();
        await Until(() => vm.BaseNames.Count > 0 && vm.Locations.Count > 0);
        foreach (var (search, qty) in lines)
        {
            vm.Search = search;
            await vm.SearchCommand.ExecuteAsync(null);
            vm.SelectedBaseName = vm.BaseNames[0];
            vm.SelectedMg ??= vm.MgOptions[0];
            vm.SelectedOffer!.OrderQty = qty;
            vm.AddToOrderCommand.Execute(null);
        }
        await vm.SaveDraftCommand.ExecuteAsync(null);
        return DraftStore.All[0];
    }
}

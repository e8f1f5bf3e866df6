/*
 * Reports screen tests. Reports are built for the manager user from two sent orders, the same data
 * is regrouped by switching report types, and an AI-generated report is saved into the temp home
 * folder without overwriting an earlier file. Further tests check the error text for a rejected
 * token and that the view's grid follows the view model's columns.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Gardador.Avalonia.ViewModels;
using Gardador.Avalonia.Views;
using Gardador.Core;

namespace Gardador.Tests;

/// <summary>Reports of the "manager" user, whose orders no other test makes.</summary>
public class ReportsTests
{
    [AvaloniaFact]
    public async Task BuildAndRegroupWithoutAnotherCall()
    {
        await TestEnv.LoginAsync("manager", "manager123");
        TestEnv.ClearDrafts();
        // Two orders with three lines in all; the aquadetrim quantities add up to 5, so the
        // expected sum is 5 × 236 + 21.40 = 1201.40.
        await TestEnv.SaveDraftAsync(("аквадетрим", 2), ("парацетамол 200", 1));
        await new SendOrderViewModel().SendAllCommand.ExecuteAsync(null);
        await TestEnv.SaveDraftAsync(("аквадетрим", 3));
        await new SendOrderViewModel().SendAllCommand.ExecuteAsync(null);
        Assert.Empty(DraftStore.All);
        var vm = new ReportsViewModel();
        await TestEnv.Until(() => !vm.Busy && vm.Rows.Count > 0);
        Assert.Equal(2, vm.Rows.Count);
        Assert.Equal($"Заказов: 2    Позиций: 3    Сумма: {5 * 236m + 21.40m:N2}", vm.Totals);

        // Switching the index alone regroups the rows: index 1 groups by supplier, and the first
        // supplier must show two orders.
        vm.SelectedReportIndex = 1;
        Assert.Equal("Поставщик", vm.Columns[0].Header);
        Assert.Equal(new[] { "МедСнаб", "ФармОпт" }, vm.Rows.Select(r => r[0]));
        Assert.Equal("2", vm.Rows[0][1]);

        vm.SelectedReportIndex = 2;
        Assert.Equal("Витамин D3 500 МЕ капли 10 мл", vm.Rows[0][0]);
        // Index 2 groups by product, and the quantity 2 + 3 = 5 is formatted to three decimals in
        // the current culture.
        Assert.Equal(5m.ToString("N3"), vm.Rows[0][2]);

        vm.SelectedReportIndex = 3;
        Assert.Equal("3", Assert.Single(vm.Rows)[2]);

        // A one-day period a year back must hold no orders, so rebuilding gives empty rows and a
        // status message.
        vm.DateFrom = vm.DateTo = DateTimeOffset.Now.AddYears(-1);
        await vm.BuildCommand.ExecuteAsync(null);
        Assert.Empty(vm.Rows);
        Assert.Equal("За выбранный период заказов нет.", vm.Status);
    }

    [AvaloniaFact]
    public async Task AiReportIsSavedIntoDocumentsWithoutOverwriting()
    {
        await TestEnv.LoginAsync();
        var vm = new ReportsViewModel();
        await TestEnv.Until(() => !vm.Busy);
        // An empty prompt only sets a status.
        await vm.GenerateAiCommand.ExecuteAsync(null);
        Assert.Equal("Введите запрос для ИИ.", vm.Status);

        vm.AiPrompt = "закупки по поставщикам";
        // Format index 1 must give an .xlsx file, checked by the "PK" signature that begins a zip
        // archive.
        vm.SelectedAiFormat = 1;
        await vm.GenerateAiCommand.ExecuteAsync(null);
        var first = vm.Status!.Replace("Отчёт сохранён: ", "");
        Assert.StartsWith(TestEnv.Home, first);
        Assert.Equal(".xlsx", Path.GetExtension(first));
        Assert.Equal("PK", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(first), 0, 2));
        // The first file's write time is kept to prove that the second generation did not touch
        // it.
        var written = File.GetLastWriteTimeUtc(first);

        await vm.GenerateAiCommand.ExecuteAsync(null);
        var second = vm.Status!.Replace("Отчёт сохранён: ", "");
        Assert.NotEqual(first, second);
        Assert.True(File.Exists(second));
        Assert.Equal(written, File.GetLastWriteTimeUtc(first));
    }

    [AvaloniaFact]
    public async Task AiServiceRefusesABadToken()
    {
        var api = new ApiClient();
        // A token with three dot-separated parts that the AI service rejects; the exception
        // message must carry the status code and the server's text.
        api.SetToken("a.b.c");
        var ex = await Assert.ThrowsAsync<ApiException>(() => api.GenerateAiReportAsync("отчёт"));
        Assert.Equal("ИИ-сервис вернул 401: Недействительный токен.", ex.Message);
    }

    [AvaloniaFact]
    public async Task GridTakesTheViewModelsColumns()
    {
        await TestEnv.LoginAsync();
        var vm = new ReportsViewModel();
        await TestEnv.Until(() => !vm.Busy);
        var view = new ReportsView { DataContext = vm };
        var grid = view.FindControl<DataGrid>("Grid")!;
        // Headers are compared before and after switching reports, so the grid must rebuild its
        // columns whenever Columns changes.
        Assert.Equal(vm.Columns.Select(c => c.Header), grid.Columns.Select(c => (string)c.Header!));
        vm.SelectedReportIndex = 1;
        Assert.Equal(new object[] { "Поставщик", "Заказов", "Позиций", "Сумма" }, grid.Columns.Select(c => c.Header));
    }
}

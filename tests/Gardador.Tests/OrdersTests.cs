/*
 * Order-flow tests against the stub server: drafts are saved through the price list with
 * TestEnv.SaveDraftAsync or added straight to DraftStore, then sent, deleted or turned into
 * invoices through OrdersViewModel, SendOrderViewModel and InvoicesViewModel. A draft whose line
 * has SupplierPriceId "gone" is the failing case, and the server's message for it is expected in
 * the status. Each test clears drafts and the cart first because DraftStore and CartService are
 * shared across tests.
 */
using Avalonia.Headless.XUnit;
using Gardador.Avalonia.ViewModels;
using Gardador.Core;

namespace Gardador.Tests;

public class OrdersTests
{
    [AvaloniaFact]
    public async Task DraftSentFromOrdersBecomesServerOrder()
    {
        await TestEnv.LoginAsync();
        TestEnv.ClearDrafts();
        var draft = await TestEnv.SaveDraftAsync(("омепразол", 3));
        var vm = new OrdersViewModel();
        // Waiting for !Busy as well as a non-empty list keeps the asserts from running while the
        // load the view model starts itself is still in progress.
        await TestEnv.Until(() => !vm.Busy && vm.Orders.Count > 0);
        Assert.True(vm.SelectedOrder!.IsDraft);
        Assert.Equal("Черновик " + draft.Number, vm.SelectedOrder.Title);

        await vm.SendDraftCommand.ExecuteAsync(null);
        Assert.Empty(DraftStore.All);
        Assert.StartsWith($"✓ Заказ {draft.Number} отправлен (1 поз., ", vm.Status);
        var sent = vm.Orders.Single(o => o.Number == draft.Number);
        Assert.False(sent.IsDraft);
        // The server's sum is quantity times the unit price expected for this offer: 3 × 74.90 =
        // 224.70.
        Assert.Equal(3 * 74.90m, sent.Sum);
        Assert.Equal("10111", sent.Items[0].Code);
    }

    [AvaloniaFact]
    public async Task FailedSendKeepsDraftAndDeleteRemovesIt()
    {
        await TestEnv.LoginAsync();
        TestEnv.ClearDrafts();
        // Added directly instead of through the price list, so its only line refers to an id the
        // server does not know.
        DraftStore.Add(new DraftOrder { Number = "EX-999999", Items = { new DraftItem { SupplierPriceId = "gone", Name = "Нет", Qty = 1 } } });
        var vm = new OrdersViewModel();
        await TestEnv.Until(() => !vm.Busy && vm.Orders.Count > 0);

        await vm.SendDraftCommand.ExecuteAsync(null);
        Assert.Equal("Ошибка отправки: Позиция gone не найдена в прайсе.", vm.Status);
        Assert.Single(DraftStore.All);

        await vm.DeleteDraftCommand.ExecuteAsync(null);
        Assert.Empty(DraftStore.All);
        Assert.Equal("Черновик удалён.", vm.Status);
        Assert.DoesNotContain(vm.Orders, o => o.IsDraft);
    }

    [AvaloniaFact]
    public async Task SendAllSendsEachDraftAndKeepsTheFailed()
    {
        await TestEnv.LoginAsync();
        TestEnv.ClearDrafts();
        var a = await TestEnv.SaveDraftAsync(("лоратадин", 2));
        DraftStore.Add(new DraftOrder { Number = "EX-999998", Items = { new DraftItem { SupplierPriceId = "gone", Qty = 1 } } });
        var b = await TestEnv.SaveDraftAsync(("бинт", 1));
        var vm = new SendOrderViewModel();
        // All three drafts are counted, but the expected total has no term for the failing draft:
        // 2 × 39.70 + 34.50 = 113.90.
        Assert.Equal(3, vm.Count);
        Assert.Equal(2 * 39.70m + 34.50m, vm.Total);

        await vm.SendAllCommand.ExecuteAsync(null);
        // Only the failing draft stays in DraftStore; the two sent ones are removed, and the error
        // text is prefixed with the failed draft's number.
        Assert.Equal("EX-999998", Assert.Single(DraftStore.All).Number);
        Assert.Contains("EX-999998: Позиция gone не найдена", vm.ErrorText);
        Assert.Equal(1, vm.Count);
        var orders = new OrdersViewModel();
        await TestEnv.Until(() => orders.Orders.Any(o => o.Number == b.Number));
        Assert.Contains(orders.Orders, o => o.Number == a.Number && !o.IsDraft);

        vm.DeleteCommand.Execute(vm.Drafts[0]);
        Assert.True(vm.IsEmpty);
    }

    [AvaloniaFact]
    public async Task InvoiceIsDbfOfTheOrderLinesOrTheServersMessage()
    {
        await TestEnv.LoginAsync();
        TestEnv.ClearDrafts();
        var d = await TestEnv.SaveDraftAsync(("амоксициллин", 2));
        await new SendOrderViewModel().SendCommand.ExecuteAsync(d);
        var vm = new InvoicesViewModel();
        await TestEnv.Until(() => vm.Rows.Any(r => r.Number == d.Number));
        vm.SelectedRow = vm.Rows.First(r => r.Number == d.Number);

        var res = (await vm.FetchInvoiceAsync())!;
        Assert.True(res.HasFile);
        var dbf = res.Content!;
        // The invoice is checked as a dBase file: version byte 0x03, record count read with
        // BitConverter at offset 4, header and record lengths at offsets 8 and 10, and the header
        // ending in 0x0D.
        Assert.Equal(0x03, dbf[0]);
        Assert.Equal(d.Items.Count, BitConverter.ToInt32(dbf, 4));
        int headLen = BitConverter.ToUInt16(dbf, 8), recLen = BitConverter.ToUInt16(dbf, 10);
        // The draft has one line, so the expected length is headLen + recLen + 1, the extra byte
        // following the last record.
        Assert.Equal(headLen + recLen * d.Items.Count + 1, dbf.Length);
        Assert.Equal(0x0D, dbf[headLen - 1]);

        // An unknown order id yields a result without a file that carries the server's message,
        // rather than null or an exception.
        vm.SelectedRow = new OrderSummary { OrderId = "no-such" };
        res = (await vm.FetchInvoiceAsync())!;
        Assert.False(res.HasFile);
        Assert.Equal("Накладная по заказу no-such не найдена.", res.Message);
    }

}

/*
 * Builds buyer order reports in a view model: BuildAsync fetches report lines for a date range
 * into _lines, and Render regroups that cached list into the column and row collections for the
 * selected report type without fetching again. Aggregate returns the column definitions and the
 * string cells for each type, and ColumnsChanged fires after both collections are refilled so a
 * listener can rebuild its grid. A separate command sends a free-text prompt to the API, saves the
 * returned Word or Excel file to the Documents folder and tries to open it with the platform's
 * default handler.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gardador.Core;

namespace Gardador.Avalonia.ViewModels;

/// <summary>
/// Describes one report column: its header text, a width weight that defaults to 100 when not set,
/// and flags for numeric alignment and stretching.
/// </summary>
public sealed class ReportColumn
{
    public string Header { get; init; } = "";
    public double Weight { get; init; } = 100;
    public bool Numeric { get; init; }
    public bool Stretch { get; init; }
}

public sealed class ReportRow
{
    private readonly string[] _cells;
    public ReportRow(string[] cells) { _cells = cells; }
    /// <summary>
    /// An index outside the cell array yields an empty string instead of throwing, so a row with
    /// fewer cells than there are columns still binds.
    /// </summary>
    public string this[int i] => i >= 0 && i < _cells.Length ? _cells[i] : "";
}

public partial class ReportsViewModel : ViewModelBase
{
    private readonly ApiClient _api = new();
    /// <summary>
    /// The last fetched report lines; every report type is aggregated from this same list, and it
    /// keeps its old contents if a later fetch fails.
    /// </summary>
    private List<BuyerReportLineDto> _lines = new();

    public string[] ReportTypes { get; } = { "Мои заказы", "По поставщикам", "По товарам", "По аптекам" };
    public string[] AiFormats { get; } = { "Word", "Excel" };
    public ObservableCollection<ReportColumn> Columns { get; } = new();
    public ObservableCollection<ReportRow> Rows { get; } = new();

    public event Action? ColumnsChanged;

    [ObservableProperty] private DateTimeOffset _dateFrom = DateTimeOffset.Now.AddMonths(-1);
    [ObservableProperty] private DateTimeOffset _dateTo = DateTimeOffset.Now;
    [ObservableProperty] private int _selectedReportIndex;
    [ObservableProperty] private int _selectedAiFormat;
    [ObservableProperty] private string _aiPrompt = "";
    [ObservableProperty] private string _totals = "";
    [ObservableProperty] private string? _status;
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private bool _aiBusy;

    public ReportsViewModel()
    {
        _api.SetToken(Session.Current.Token);
        // Runs the first build fire-and-forget; BuildAsync catches its own exceptions and reports
        // them through Status.
        if (Session.Current.IsAuthenticated) _ = BuildAsync();
    }

    /// <summary>
    /// Switching the report type only regroups the cached lines and makes no new request.
    /// </summary>
    partial void OnSelectedReportIndexChanged(int value) => Render();

    [RelayCommand]
    private async Task BuildAsync()
    {
        Status = null;
        try
        {
            Busy = true;
            // Only the calendar date of each picker value is sent; the time of day and the offset
            // are dropped.
            _lines = await _api.GetBuyerReportAsync(DateFrom.DateTime.Date, DateTo.DateTime.Date);
            Render();
            if (_lines.Count == 0) Status = "За выбранный период заказов нет.";
        }
        catch (Exception ex) { Status = ex.Message; }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task GenerateAiAsync()
    {
        Status = null;
        if (string.IsNullOrWhiteSpace(AiPrompt))
        {
            Status = "Введите запрос для ИИ.";
            return;
        }

        try
        {
            AiBusy = true;
            // Index 1 selects Excel and any other index falls back to Word, matching the order of
            // AiFormats.
            var format = SelectedAiFormat == 1 ? "xlsx" : "docx";
            var file = await _api.GenerateAiReportAsync(AiPrompt.Trim(), format);

            // Сохраняем файл в папку Документы, чтобы пользователь мог найти его сразу после генерации.
            var dir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);
            // Every character that is invalid in a file name becomes a split point, and the pieces
            // are rejoined with underscores, so "a/b.docx" becomes "a_b.docx" on a system where
            // the slash is invalid.
            var safeName = string.Join("_", file.FileName.Split(Path.GetInvalidFileNameChars()));
            var path = Path.Combine(dir, safeName);
            if (File.Exists(path))
            {
                var nameNoExt = Path.GetFileNameWithoutExtension(safeName);
                var ext = Path.GetExtension(safeName);
                // An existing file is kept, and the new one gets a local timestamp suffix instead,
                // for example "report.docx" becomes "report_yyyyMMdd_HHmmss.docx" with the current
                // date and time filled in.
                path = Path.Combine(dir, $"{nameNoExt}_{DateTime.Now:yyyyMMdd_HHmmss}{ext}");
            }

            File.WriteAllBytes(path, file.Content);
            Status = "Отчёт сохранён: " + path;
            // Opening is attempted only after the bytes are written, and OpenFile swallows its own
            // errors, so a failed launch never hides the saved path shown in Status.
            OpenFile(path);
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        finally
        {
            AiBusy = false;
        }
    }

    /// <summary>
    /// Both collections are cleared first so that no rows from the previous report type remain next
    /// to the new columns.
    /// </summary>
    private void Render()
    {
        Columns.Clear();
        Rows.Clear();

        var (cols, rows) = Aggregate(_lines, SelectedReportIndex);
        foreach (var c in cols) Columns.Add(c);
        foreach (var r in rows) Rows.Add(new ReportRow(r));

        // The totals ignore the grouping: they count distinct order ids, all lines and the sum
        // over the whole fetched list, so they stay the same when the report type changes.
        var orders = _lines.Select(l => l.OrderId).Distinct().Count();
        var sum = _lines.Sum(l => l.Sum);
        Totals = $"Заказов: {orders}    Позиций: {_lines.Count}    Сумма: {sum:N2}";
        ColumnsChanged?.Invoke();
    }

    // Агрегация строк отчёта: каждый тип группирует одни и те же выгруженные строки по-своему.
    private static (List<ReportColumn>, List<string[]>) Aggregate(
        List<BuyerReportLineDto> lines, int type)
    {
        // Any index other than 1, 2 or 3 falls through to the per-order report.
        switch (type)
        {
            case 1: // По поставщикам
            {
                var cols = new List<ReportColumn>
                {
                    new() { Header = "Поставщик", Stretch = true },
                    new() { Header = "Заказов", Weight = 90, Numeric = true },
                    new() { Header = "Позиций", Weight = 90, Numeric = true },
                    new() { Header = "Сумма", Weight = 120, Numeric = true }
                };
                // Blank or whitespace supplier names share one placeholder group; groups are
                // sorted by total sum, largest first, with distinct order ids as the order count
                // and raw lines as the position count.
                var rows = lines.GroupBy(l => string.IsNullOrWhiteSpace(l.Supplier) ? "(не указан)" : l.Supplier)
                    .OrderByDescending(g => g.Sum(x => x.Sum))
                    .Select(g => new[] { g.Key, g.Select(x => x.OrderId).Distinct().Count().ToString(), g.Count().ToString(), N(g.Sum(x => x.Sum)) })
                    .ToList();
                return (cols, rows);
            }
            case 2: // По товарам
            {
                var cols = new List<ReportColumn>
                {
                    new() { Header = "Товар", Stretch = true },
                    new() { Header = "Код", Weight = 100 },
                    new() { Header = "Кол-во", Weight = 100, Numeric = true },
                    new() { Header = "Сумма", Weight = 120, Numeric = true }
                };
                // The key joins the trimmed name and the code with a pipe, so "Aspirin " and
                // "Aspirin" with the same code merge into one row, while equal names with
                // different codes stay apart.
                var rows = lines.GroupBy(l => (l.ItemName ?? "").Trim() + "|" + l.ItemCode)
                    .OrderByDescending(g => g.Sum(x => x.Sum))
                    .Select(g =>
                    {
                        var f = g.First();
                        // The displayed name is taken untrimmed from the first line of the group.
                        return new[] { f.ItemName ?? "", f.ItemCode ?? "", Q(g.Sum(x => x.Qty)), N(g.Sum(x => x.Sum)) };
                    }).ToList();
                return (cols, rows);
            }
            case 3: // По аптекам
            {
                var cols = new List<ReportColumn>
                {
                    new() { Header = "Аптека", Stretch = true },
                    new() { Header = "Заказов", Weight = 90, Numeric = true },
                    new() { Header = "Позиций", Weight = 90, Numeric = true },
                    new() { Header = "Сумма", Weight = 120, Numeric = true }
                };
                var rows = lines.GroupBy(l => string.IsNullOrWhiteSpace(l.Location) ? "(не указана)" : l.Location)
                    .OrderByDescending(g => g.Sum(x => x.Sum))
                    .Select(g => new[] { g.Key, g.Select(x => x.OrderId).Distinct().Count().ToString(), g.Count().ToString(), N(g.Sum(x => x.Sum)) })
                    .ToList();
                return (cols, rows);
            }
            default: // Мои заказы
            {
                var cols = new List<ReportColumn>
                {
                    new() { Header = "Дата", Weight = 105 },
                    new() { Header = "Номер", Weight = 138 },
                    new() { Header = "Поставщик", Weight = 150 },
                    new() { Header = "Аптека", Stretch = true },
                    new() { Header = "Позиций", Weight = 95, Numeric = true },
                    new() { Header = "Сумма", Weight = 125, Numeric = true },
                    new() { Header = "Статус", Weight = 100 }
                };
                // One row per order, newest first; an order whose first line has no date sorts as
                // DateTime.MinValue and so ends up last.
                var rows = lines.GroupBy(l => l.OrderId)
                    .OrderByDescending(g => g.First().OrderDate ?? DateTime.MinValue)
                    .Select(g =>
                    {
                        var f = g.First();
                        // An order that spans several suppliers lists each non-blank supplier
                        // once, separated by commas.
                        var supplier = string.Join(", ", g.Select(x => x.Supplier).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct());
                        return new[] { D(f.OrderDate), f.GlobalSign ?? "", supplier, f.Location ?? "", g.Count().ToString(), N(g.Sum(x => x.Sum)), f.Status ?? "" };
                    }).ToList();
                return (cols, rows);
            }
        }
    }

    /// <summary>
    /// Both formatters use the current culture's group and decimal separators; sums keep two
    /// decimals and quantities keep three.
    /// </summary>
    private static string N(decimal d) => d.ToString("N2");
    private static string Q(decimal d) => d.ToString("N3");
    /// <summary>
    /// ToLocalTime treats a value of Unspecified kind as UTC before shifting it to local time.
    /// </summary>
    private static string D(DateTime? dt) => dt.HasValue ? dt.Value.ToLocalTime().ToString("dd.MM.yyyy") : "";

    private static void OpenFile(string path)
    {
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // On Windows the shell opens the file with the application registered for its
                // extension.
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                var psi = new ProcessStartInfo("open");
                // ArgumentList passes the path as a single argument, so spaces in the Documents
                // path do not split it.
                psi.ArgumentList.Add(path);
                Process.Start(psi);
            }
            else
            {
                var psi = new ProcessStartInfo("xdg-open");
                psi.ArgumentList.Add(path);
                Process.Start(psi);
            }
        }
        catch
        {
            // Не критично: файл уже сохранён, пользователь может открыть его вручную.
        }
    }
}

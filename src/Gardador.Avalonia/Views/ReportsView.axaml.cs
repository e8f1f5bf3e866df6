/*
 * Builds the report grid's columns from the view model's column list, again whenever the data
 * context changes or the view model raises ColumnsChanged. Each cell shows the row's value at that
 * column's index, right-aligned for numeric columns.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Gardador.Avalonia.ViewModels;

namespace Gardador.Avalonia.Views;

/// <summary>
/// Экран «Отчёты»: период / сервис / запрос ИИ → колонки → таблица.
/// </summary>
public partial class ReportsView : UserControl
{
    private ReportsViewModel? _vm;

    public ReportsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Detach from the previous view model first so it can no longer rebuild this grid.
        if (_vm != null) _vm.ColumnsChanged -= RebuildColumns;
        _vm = DataContext as ReportsViewModel;
        if (_vm != null)
        {
            _vm.ColumnsChanged += RebuildColumns;
            RebuildColumns();
        }
    }

    private void RebuildColumns()
    {
        // Clearing before the null check leaves an empty grid when the new DataContext is not a
        // ReportsViewModel.
        Grid.Columns.Clear();
        if (_vm == null) return;

        for (int i = 0; i < _vm.Columns.Count; i++)
        {
            // A per-iteration copy is needed because the lambda would otherwise capture the shared
            // for-loop variable and every cell would read index Columns.Count.
            int idx = i;
            var c = _vm.Columns[i];
            // Stretch columns share the leftover width; others take Weight as a fixed pixel width,
            // never narrower than 56.
            var col = new DataGridTemplateColumn
            {
                Header = c.Header,
                Width = c.Stretch
                    ? new DataGridLength(1, DataGridLengthUnitType.Star)
                    : new DataGridLength(c.Weight, DataGridLengthUnitType.Pixel),
                MinWidth = 56,
                CellTemplate = new FuncDataTemplate<ReportRow>((row, _)
                    => new TextBlock
                    {
                        Text = row?[idx] ?? "",
                        VerticalAlignment = VerticalAlignment.Center,
                        TextAlignment = c.Numeric ? TextAlignment.Right : TextAlignment.Left,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    }, false),
            };
            Grid.Columns.Add(col);
        }
    }
}

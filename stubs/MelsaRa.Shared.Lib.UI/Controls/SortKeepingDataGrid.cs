// Stand-in for the maker's data grid that keeps its sort (MelsaRa.Shared.Lib.UI.Controls.SortKeepingDataGrid).
using System.Collections;
using System.ComponentModel;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>
/// A DataGrid that keeps its sort order when its items source is replaced.
/// </summary>
public class SortKeepingDataGrid : DataGrid
{
    private List<(string Member, ListSortDirection Direction)> _sort = new();

    /// <summary>
    /// Sorts by one column, then by a second one (secondColumn below 0 for none).
    /// </summary>
    public void Sort(int column, ListSortDirection direction, int secondColumn, ListSortDirection secondDirection)
    {
        _sort = new List<(string, ListSortDirection)>();
        AddSort(column, direction);
        AddSort(secondColumn, secondDirection);
        ApplySort();
    }

    private void AddSort(int column, ListSortDirection direction)
    {
        if (column < 0 || column >= Columns.Count)
            return;

        string member = Columns[column].SortMemberPath;
        if (!string.IsNullOrEmpty(member))
            _sort.Add((member, direction));
    }

    protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
    {
        var kept = Items.SortDescriptions.Select(s => (s.PropertyName, s.Direction)).ToList();
        base.OnItemsSourceChanged(oldValue, newValue);
        if (kept.Count > 0)
            _sort = kept;
        ApplySort();
    }

    protected override void OnSorting(DataGridSortingEventArgs eventArgs)
    {
        base.OnSorting(eventArgs);
        _sort = Items.SortDescriptions.Select(s => (s.PropertyName, s.Direction)).ToList();
    }

    private void ApplySort()
    {
        if (_sort.Count == 0 || ItemsSource == null)
            return;

        using (Items.DeferRefresh())
        {
            Items.SortDescriptions.Clear();
            foreach (var (member, direction) in _sort)
                Items.SortDescriptions.Add(new SortDescription(member, direction));
        }

        foreach (var col in Columns)
        {
            var match = _sort.FirstOrDefault(s => s.Member == col.SortMemberPath);
            col.SortDirection = match.Member != null ? match.Direction : null;
        }
    }
}

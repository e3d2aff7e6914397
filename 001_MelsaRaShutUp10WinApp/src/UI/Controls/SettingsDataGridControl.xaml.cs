/*
 * Shows setting view models in a DataGrid, one instance per scope chosen by ShowItems, with a
 * filter and optional grouping by category. The constructor records every instance in a static
 * list, so the static switches (changed-only, the difference-view ID set) and the static Refresh
 * re-run _Refresh on all instances at once. _Refresh installs FilterItem on the default collection
 * view of the DataContext, rebuilds the Category grouping and hides the Category column while
 * grouping is on. It then clears the selection and swaps the grid for a hint text when no rows
 * remain. FilterItem combines the user-settings hide options, the scope, the lowercased text
 * filter, the difference set and the changed-only switch, and writes each item's match highlight
 * into SearchText as it goes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.ShutUp10.Lib.Engine.Configuration;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using MelsaRa.ShutUp10.WinApp.Properties;
using MelsaRa.ShutUp10.WinApp.ViewModel;

namespace MelsaRa.ShutUp10.WinApp.UI.Controls
{
    /// <summary>
    /// Interaction logic for SettingsDataGridControl.xaml
    /// </summary>
    public partial class SettingsDataGridControl : UserControl
    {
        /// <summary>
        /// Scope of the rows an instance shows; FilterItem maps CurrentUser to IsForCurrentUser and
        /// LocalMachine to IsForLocalMachine.
        /// </summary>
        public enum ShowItemsType
        {
            CurrentUser,
            LocalMachine
        }

        /// <summary>
        /// Registered without metadata or a change callback, so setting ShowItems does not refresh
        /// by itself; FilterItem reads it on the next refresh.
        /// </summary>
        public readonly static DependencyProperty ShowItemsProperty = DependencyProperty.Register("ShowItems", typeof(ShowItemsType), typeof(SettingsDataGridControl));

        /// <summary>
        /// Static, so the changed-only switch is shared by every instance.
        /// </summary>
        private static bool _ShowOnlyChangedItems = false;

        public ShowItemsType ShowItems
        {
            get { return (ShowItemsType)GetValue(ShowItemsProperty); }
            set { SetValue(ShowItemsProperty, value); }
        }

        public static bool ShowOnlyChangedItems
        {
            get { return _ShowOnlyChangedItems; }
            // Refreshes every instance on each set, even when the value is unchanged.
            set { _ShowOnlyChangedItems = value; SettingsDataGridControl.Refresh(); }
        }

        /// <summary>
        /// Filled by the constructor; the static Refresh and ResetSelectedItem walk it to reach
        /// every grid.
        /// </summary>
        static List<SettingsDataGridControl> Instances = new();

        /// <summary>
        /// Null or empty means no difference filter; FilterItem applies it only when Count &gt; 0.
        /// </summary>
        private static HashSet<string>? _differenceViewSettingIds;

        public static HashSet<string>? DifferenceViewSettingIds
        {
            get { return _differenceViewSettingIds; }
            set { _differenceViewSettingIds = value; SettingsDataGridControl.Refresh(); }
        }

        /// <summary>
        /// Refreshes only when a set was active, so clearing an already cleared view costs no pass
        /// over the grids.
        /// </summary>
        public static void ClearDifferenceView()
        {
            if (_differenceViewSettingIds != null)
            {
                _differenceViewSettingIds = null;
                SettingsDataGridControl.Refresh();
            }
        }

        public static void Refresh()
        {
            foreach (var instance in Instances)
            {
                instance._Refresh();
            }
        }

        public static void ResetSelectedItem()
        {
            foreach (var instance in Instances)
            {
                instance._ResetSelectedItem();
            }
        }

        /// <summary>
        /// Remembered between clicks so that a second click on the same row deselects it in
        /// PreviewMouseUp.
        /// </summary>
        private object? LastSelectedItem;

        public int ItemsCount
        {
            get
            {
                return DataGrid.Items.Count;
            }
        }

        private bool _IsGroupEnabled = true;

        /// <summary>
        /// Stored lowercased by SetFilter; empty means no text filtering.
        /// </summary>
        private String Filter = String.Empty;

        /// <summary>
        /// Makes the sort reset in _Refresh run only on this instance's first refresh, so later
        /// refreshes keep the user's column sorting.
        /// </summary>
        private bool _isInitialRefresh = true;

        public bool IsGroupEnabled
        {
            get { return _IsGroupEnabled; }
            set
            {
                // Skips the refresh when the value does not change.
                if (value != this._IsGroupEnabled)
                {
                    this._IsGroupEnabled = value;
                    this._Refresh();
                }
            }
        }

        public SettingsDataGridControl()
        {
            InitializeComponent();

            Instances.Add(this);
        }

        private void _ResetSelectedItem()
        {
            if (DataGrid != null)
            {
                DataGrid.SelectedIndex = -1;

                this.LastSelectedItem = null;
            }
        }

        private void _Refresh()
        {
            // DataContext is expected to be the setting collection; without a view the view setup
            // is skipped but the empty-hint check below still runs.
            ICollectionView? collectionView = CollectionViewSource.GetDefaultView(this.DataContext);

            if (collectionView != null)
            {
                if (_isInitialRefresh)
                {
                    // Clear all sorting descriptions
                    collectionView.SortDescriptions.Clear();

                    // we need this when changing the other tab
                    foreach (var column in DataGrid.Columns)
                    {
                        column.SortDirection = null;
                    }

                    _isInitialRefresh = false;
                }

                // Assigning the predicate makes the view re-run FilterItem over all items, which
                // is what applies the current static and per-instance filter state.
                collectionView.Filter = this.FilterItem;

                if (collectionView.CanGroup == true)
                {
                    collectionView.GroupDescriptions.Clear();

                    if (this.IsGroupEnabled == true)
                    {
                        collectionView.GroupDescriptions.Add(new PropertyGroupDescription("Category"));
                    }

                    // Single throws if no column, or more than one, has the localized Category
                    // header; the > 0 test leaves a Category column at index 0 untouched.
                    var category_column = DataGrid.Columns.IndexOf(DataGrid.Columns.Single(c => c.Header.ToString() == Properties.Resources.DataGrid_RegSetting_Category));

                    if (category_column > 0)
                    {
                        // With grouping on, the category already appears as group headers, so the
                        // column is collapsed; with grouping off it is shown again.
                        DataGrid.Columns[category_column].Visibility = this.IsGroupEnabled ? Visibility.Collapsed : Visibility.Visible;

                        DataGrid.UpdateLayout();
                    }
                }

                // Clears selection and LastSelectedItem so the next click is not treated as a
                // repeat click on a row that may now be filtered out.
                this._ResetSelectedItem();
            }

            // Items reflects the filtered view, so zero here means every item was excluded or none
            // exist.
            if (DataGrid.Items.Count == 0)
            {
                HintWhenEmpty.Text = ShowItems == ShowItemsType.LocalMachine ? Properties.Resources.LocalMachineHintText : Properties.Resources.CurrentUserHintText;
                HintWhenEmpty.Visibility = Visibility.Visible;
                DataGrid.Visibility = Visibility.Hidden;
            }
            else
            {
                HintWhenEmpty.Visibility = Visibility.Collapsed;
                DataGrid.Visibility = Visibility.Visible;
            }
        }

        private void RegSettingListView_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Clicks on the scroll bar are ignored so that dragging or paging does not toggle the
            // selection.
            if (SettingsDataGridControl.IsClickOnScrollBar(e))
            {
                return;
            }

            DataGrid dataGrid = (DataGrid)sender;

            // A click on the row that was already selected deselects it; a click on another row
            // remembers it and scrolls it into view.
            if ((LastSelectedItem != null) && (this.LastSelectedItem == dataGrid.SelectedItem))
            {
                this._ResetSelectedItem();

            }
            else
            {
                this.LastSelectedItem = dataGrid.SelectedItem;

                if (dataGrid.SelectedItem != null)
                {
                    // Deferred to Loaded priority so the scroll runs after the layout work the
                    // selection change queues.
                    this.DataGrid.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
    new Action(() =>
    {
        dataGrid.UpdateLayout();

        dataGrid.ScrollIntoView(dataGrid.SelectedItem);
    })
);
                }
            }
        }

        private static bool IsClickOnScrollBar(System.Windows.Input.MouseButtonEventArgs e)
        {
            DependencyObject? dependencyObject = e.OriginalSource as DependencyObject;

            while (dependencyObject != null)
            {
                if (dependencyObject is System.Windows.Controls.Primitives.ScrollBar)
                {
                    return true;
                }

                // VisualTreeHelper.GetParent accepts only Visual and Visual3D, so content elements
                // such as text runs are walked through their logical parent instead.
                dependencyObject = dependencyObject is System.Windows.Media.Visual || dependencyObject is System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(dependencyObject)
                    : System.Windows.LogicalTreeHelper.GetParent(dependencyObject);
            }

            return false;
        }

        private void ActiveSlider_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var activeSlider = (CheckBox)sender;

            // Toggles on mouse down and marks the event handled, so the CheckBox's own click
            // handling does not toggle it a second time.
            activeSlider.IsChecked = !activeSlider.IsChecked.GetValueOrDefault();

            e.Handled = true;
        }

        private bool FilterItem(Object e)
        {
            bool includeItem = true;

            if (e is SettingViewModel settingViewModel)
            {
                // These two hide options return early, before SearchText is touched, so hidden
                // items keep their previous highlight text.
                if (AppConfig.UserSettingsManager.UserSettings.HideSettings == true && settingViewModel.HasWriteAccess == false)
                {
                    return false;
                }

                if (AppConfig.UserSettingsManager.UserSettings.HideBlockedByWindowsSettings == true && settingViewModel.IsBlockedByWindows == true)
                {
                    return false;
                }

                switch (this.ShowItems)
                {
                    case ShowItemsType.CurrentUser:
                        includeItem = settingViewModel.IsForCurrentUser;
                        break;

                    case ShowItemsType.LocalMachine:
                        includeItem = settingViewModel.IsForLocalMachine;
                        break;

                    default:
                        break;
                }

                // The text filter is compared against the lowercased string; a match stores the
                // highlight text for the row, a miss clears it and excludes the item.
                if (!String.IsNullOrEmpty(this.Filter))
                {
                    var filterData = new SettingFilterData(
                        settingViewModel.Name,
                        settingViewModel.Description,
                        settingViewModel.Enabled,
                        settingViewModel.Recommendation,
                        settingViewModel.IsUsingAI,
                        settingViewModel.Changed,
                        settingViewModel.IsPolicy,
                        settingViewModel.RequiresSystemReboot,
                        settingViewModel.ID ?? string.Empty,
                        settingViewModel.Category,
                        settingViewModel.CategoryShort,
                        settingViewModel.CategoryId);

                    var result = FilterMatcher.Match(this.Filter, filterData);

                    if (result.IsMatch)
                    {
                        settingViewModel.SearchText = result.HighlightText;
                        includeItem = includeItem && true;
                    }
                    else
                    {
                        settingViewModel.SearchText = string.Empty;
                        includeItem = false;
                    }
                }
                else
                {
                    settingViewModel.SearchText = string.Empty;
                    includeItem = includeItem && true;
                }

                // Difference Criteria Filter - skip when empty (no filter active)
                if (includeItem == true && _differenceViewSettingIds != null && _differenceViewSettingIds.Count > 0)
                {
                    // While a difference set is active, items without an ID are always excluded.
                    includeItem = settingViewModel.ID != null && _differenceViewSettingIds.Contains(settingViewModel.ID);
                }

                // Changed Filter
                if (includeItem == true)
                {
                    // Keeps an item if it was changed by the user or its value differs from the
                    // value at program start.
                    if (ShowOnlyChangedItems == true)
                    {
                        // Show items where the user has changed a setting or
                        // where the setting has changed its value since the program was started
                        // e.g. the user changed the setting by clicking the buttons in the WinApp
                        if ((settingViewModel.Changed == true) || (settingViewModel.ChangedComparedToLastStart == true))
                        {
                            includeItem = true && includeItem;
                        }
                        else
                        {
                            includeItem = false;
                        }
                    }
                }
            }
            else
            {
                // Objects that are not SettingViewModel are never shown.
                includeItem = false;
            }

            return includeItem;
        }

        /// <summary>
        /// Sets a text filter applied at the collection level in <see cref="FilterItem"/>.
        /// </summary>
        public void SetFilter(string filter)
        {
            // Compares with the stored lowercased filter before the null check, so a null argument
            // always throws, and "ABC" after "abc" still resets the selection and refreshes.
            if (this.Filter == filter)
            {
                return;
            }

            if (filter == null)
            {
                throw new ArgumentNullException(nameof(filter));
            }

            this.Filter = filter.ToLowerInvariant();

            this._ResetSelectedItem();

            // Calls the static Refresh, so every instance re-filters, not only this one.
            Refresh();
        }

        public void UpdateDescription()
        {
            // The cast throws if DataContext is not a SettingViewModelCollection.
            foreach (var entry in (SettingViewModelCollection)this.DataContext)
            {
                entry.UpdateDescription();
            }
        }

        private void DataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            this.DataGrid.SelectedIndex = -1;

            // Gives screen readers a grid name that depends on the scope.
            AutomationProperties.SetName(DataGrid, ShowItems == ShowItemsType.LocalMachine
                ? Properties.Resources.Accessibility_Tab_LocalMachine
                : Properties.Resources.Accessibility_Tab_CurrentUser);

            NameCellsByColumn();
        }

        public void SetAccessibleHelpText(string helpText)
        {
            AutomationProperties.SetHelpText(DataGrid, helpText ?? string.Empty);
        }

        /// <summary>
        /// Gives each cell the automation name of its column header, building on the theme cell
        /// style when one exists so the cell keeps its themed look; columns whose header is not a
        /// non-empty string are skipped.
        /// </summary>
        private void NameCellsByColumn()
        {
            var themeCellStyle = this.TryFindResource("FluentDataGridCellStyle") as Style;

            foreach (DataGridColumn column in this.DataGrid.Columns)
            {
                if (column.Header is string name && !string.IsNullOrEmpty(name))
                {
                    var cellStyle = themeCellStyle != null ? new Style(typeof(DataGridCell), themeCellStyle) : new Style(typeof(DataGridCell));
                    cellStyle.Setters.Add(new Setter(AutomationProperties.NameProperty, name));
                    cellStyle.Seal();
                    column.CellStyle = cellStyle;
                }
            }
        }
    }
}

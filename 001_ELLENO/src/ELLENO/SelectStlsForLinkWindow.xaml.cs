/*
 * Modal dialog that shows STL names as checkable items and, on OK, returns the positions of the
 * checked ones. Each item's IsSelected raises PropertyChanged, which the window forwards to an
 * optional callback as (index, isChecked), so the caller hears every check change as it happens.
 * Preselected items are reported once as checked after the list is bound. OK refuses to close
 * unless at least one item is checked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace _ELLENO
{
    public partial class SelectStlsForLinkWindow : Window
    {
        /// <summary>
        /// Row model for the list; the window subscribes to its PropertyChanged to learn when an
        /// item is checked or unchecked.
        /// </summary>
        public class StlCheckItem : INotifyPropertyChanged
        {
            public int Index { get; set; }
            public string DisplayName { get; set; }
            private bool _isSelected;
            public bool IsSelected
            {
                get => _isSelected;
                // Raises the event only on a real change, so assigning the same value sends no
                // callback; Select All therefore reports only the items that were unchecked.
                set { if (_isSelected != value) { _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); } }
            }
            public event PropertyChangedEventHandler PropertyChanged;
        }

        private readonly List<StlCheckItem> _items;
        private Action<int, bool> _onSelectionChanged;
        public bool Confirmed { get; private set; }
        public List<int> SelectedIndices { get; private set; }

        public SelectStlsForLinkWindow(List<string> stlNames, List<int> preSelectedIndices)
            : this(stlNames, preSelectedIndices, null)
        {
        }

        /// <summary>onSelectionChanged(index, isChecked): chamado ao marcar/desmarcar para ELLENO exibir/ocultar o STL.</summary>
        public SelectStlsForLinkWindow(List<string> stlNames, List<int> preSelectedIndices, Action<int, bool> onSelectionChanged)
        {
            InitializeComponent();
            Confirmed = false;
            SelectedIndices = new List<int>();
            _items = new List<StlCheckItem>();
            _onSelectionChanged = onSelectionChanged;
            for (int i = 0; i < stlNames.Count; i++)
            {
                // Index is the position in stlNames, and it is what SelectedIndices and the
                // callback report. IsSelected is set before the handler is attached, so
                // preselection raises no callback at this point.
                var item = new StlCheckItem { Index = i, DisplayName = stlNames[i], IsSelected = preSelectedIndices != null && preSelectedIndices.Contains(i) };
                item.PropertyChanged += Item_PropertyChanged;
                _items.Add(item);
            }
            lstStls.ItemsSource = _items;
            // Preselected items are reported here instead, with one call per checked item, after
            // ItemsSource is set.
            if (_onSelectionChanged != null)
                foreach (var item in _items)
                    if (item.IsSelected)
                        _onSelectionChanged(item.Index, true);
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(StlCheckItem.IsSelected)) return;
            var item = sender as StlCheckItem;
            if (item != null)
                _onSelectionChanged?.Invoke(item.Index, item.IsSelected);
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // Filled before the check, so if nothing is checked the property is left holding an
            // empty list and the dialog stays open.
            SelectedIndices = _items.Where(it => it.IsSelected).Select(it => it.Index).ToList();
            if (SelectedIndices.Count == 0)
            {
                MessageBox.Show("Selecione ao menos um STL.", "Vinculo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Confirmed = true;
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = false;
            DialogResult = false;
            Close();
        }

        private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Each setter that changes a value fires the callback separately, once per changed
            // item.
            foreach (var it in _items)
                it.IsSelected = true;
            // Rebuilds the displayed rows from _items after the bulk change.
            lstStls.Items.Refresh();
        }

        private void BtnDeselectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var it in _items)
                it.IsSelected = false;
            lstStls.Items.Refresh();
        }
    }
}

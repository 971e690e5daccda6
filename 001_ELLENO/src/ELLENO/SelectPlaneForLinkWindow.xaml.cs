/*
 * Modal dialog that lists plane names and returns the caller's plane index for the chosen entry,
 * not its list position. planeIndices runs parallel to planeNames, so list position i maps to
 * _planeIndices[i]. An optional callback hears a plane index with true when that plane becomes
 * highlighted. It hears false when the highlight moves away or the user cancels, with
 * _lastNotifiedIndex holding the plane last reported as selected.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace _ELLENO
{
    public partial class SelectPlaneForLinkWindow : Window
    {
        private readonly List<int> _planeIndices;
        private Action<int, bool> _onSelectionChanged;

        public bool Confirmed { get; private set; }
        public int SelectedPlaneIndex { get; private set; }

        public SelectPlaneForLinkWindow(List<string> planeNames, List<int> planeIndices, int preSelectedIndex)
            : this(planeNames, planeIndices, preSelectedIndex, null)
        {
        }

        /// <summary>
        /// Plane index, not list position, last reported to the callback as selected; -1 means none
        /// is outstanding.
        /// </summary>
        private int _lastNotifiedIndex = -1;

        /// <summary>onSelectionChanged(index, isSelected): chamado ao selecionar/desselecionar um plano.</summary>
        public SelectPlaneForLinkWindow(List<string> planeNames, List<int> planeIndices, int preSelectedIndex, Action<int, bool> onSelectionChanged)
        {
            InitializeComponent();
            Confirmed = false;
            SelectedPlaneIndex = -1;
            _planeIndices = planeIndices ?? new List<int>();
            _onSelectionChanged = onSelectionChanged;

            int selectedItemIndex = -1;
            for (int i = 0; i < planeNames.Count; i++)
            {
                lstPlanos.Items.Add(planeNames[i]);
                // Finds the list position whose mapped plane index equals preSelectedIndex, and
                // with duplicates the last match wins. For example, indices [4, 7, 9] with
                // preSelectedIndex 7 give position 1.
                if (_planeIndices.Count > i && _planeIndices[i] == preSelectedIndex)
                    selectedItemIndex = i;
            }

            if (selectedItemIndex >= 0)
                lstPlanos.SelectedIndex = selectedItemIndex;

            // The handler is attached only after the preselection is applied, so setting
            // SelectedIndex above raises no callback; the initial notification is sent explicitly
            // below instead.
            lstPlanos.SelectionChanged += LstPlanos_SelectionChanged;
            if (_onSelectionChanged != null && selectedItemIndex >= 0)
            {
                _lastNotifiedIndex = _planeIndices[selectedItemIndex];
                _onSelectionChanged(_lastNotifiedIndex, true);
            }
        }

        private void LstPlanos_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_onSelectionChanged == null) return;
            if (_lastNotifiedIndex >= 0)
                _onSelectionChanged(_lastNotifiedIndex, false);
            // The bounds check covers a planeNames list longer than planeIndices, and a cleared
            // selection (-1) resets the tracking to none.
            if (lstPlanos.SelectedIndex >= 0 && lstPlanos.SelectedIndex < _planeIndices.Count)
            {
                int newIndex = _planeIndices[lstPlanos.SelectedIndex];
                _onSelectionChanged(newIndex, true);
                _lastNotifiedIndex = newIndex;
            }
            else
            {
                _lastNotifiedIndex = -1;
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            if (lstPlanos.SelectedIndex < 0)
            {
                MessageBox.Show("Selecione um plano.", "Vinculo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Maps the list position to the caller's plane index; for example, position 2 with
            // indices [4, 7, 9] yields 9.
            SelectedPlaneIndex = _planeIndices[lstPlanos.SelectedIndex];
            Confirmed = true;
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Withdraws the last true sent to the callback so the caller is not left with a plane
            // reported as selected after cancelling.
            if (_onSelectionChanged != null && _lastNotifiedIndex >= 0)
                _onSelectionChanged(_lastNotifiedIndex, false);
            Confirmed = false;
            DialogResult = false;
            Close();
        }
    }
}

/*
 * A modal dialog that asks for one plane from a combo box and maps the chosen row to a plane
 * index. One constructor lists three fixed system planes with indices 0, 1 and 2. The other lists
 * names supplied by the caller, paired with caller-supplied indices. After the dialog closes, the
 * caller reads Confirmed and SelectedSystemPlaneIndex, and the index stays −1 unless OK was
 * accepted.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace _ELLENO
{
    public partial class MakePlaneParallelWindow : Window
    {
        public bool Confirmed { get; private set; }
        public int SelectedSystemPlaneIndex { get; private set; }

        /// <summary>
        /// Runs in parallel with the combo items: entry i is the index returned when row i is
        /// chosen.
        /// </summary>
        private List<int> _planeIndices = new List<int>();

        public MakePlaneParallelWindow(string planoSelecionadoHeader)
        {
            InitializeComponent();

            txtPlanoSelecionado.Text = planoSelecionadoHeader ?? string.Empty;

            cboPlanoSistema.Items.Clear();
            cboPlanoSistema.Items.Add("Plano X");
            cboPlanoSistema.Items.Add("Plano Y");
            cboPlanoSistema.Items.Add("Plano Z");
            _planeIndices.Add(0);
            _planeIndices.Add(1);
            _planeIndices.Add(2);
            cboPlanoSistema.SelectedIndex = 0;

            Confirmed = false;
            SelectedSystemPlaneIndex = -1;
        }

        public MakePlaneParallelWindow(string planoSelecionadoHeader, List<string> planosDisponiveis, List<int> indicesReais)
        {
            InitializeComponent();

            txtPlanoSelecionado.Text = planoSelecionadoHeader ?? string.Empty;
            this.Title = "Selecionar Plano Pai";

            cboPlanoSistema.Items.Clear();
            _planeIndices.Clear();

            // indicesReais must have at least as many entries as planosDisponiveis, or the indexer
            // throws partway through filling the list.
            for (int i = 0; i < planosDisponiveis.Count; i++)
            {
                cboPlanoSistema.Items.Add(planosDisponiveis[i]);
                _planeIndices.Add(indicesReais[i]);
            }

            // With an empty list nothing is selected, so pressing OK shows the warning instead of
            // confirming.
            if (cboPlanoSistema.Items.Count > 0)
                cboPlanoSistema.SelectedIndex = 0;

            Confirmed = false;
            SelectedSystemPlaneIndex = -1;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            if (cboPlanoSistema.SelectedIndex < 0)
            {
                MessageBox.Show("Selecione o plano de referencia.", "Atencao", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // Turns the displayed row into the caller's index. For example, with indicesReais [4,
            // 7], choosing row 1 gives 7.
            SelectedSystemPlaneIndex = _planeIndices[cboPlanoSistema.SelectedIndex];
            Confirmed = true;
            // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
            DialogResult = true;
        }

        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = false;
            DialogResult = false;
        }
    }
}

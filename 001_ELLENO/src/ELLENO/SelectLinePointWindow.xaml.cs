/*
 * Modal dialog for picking one of three radio options, which it hands to the caller as "P1", "Mid"
 * or "P2" after OK. Cancel leaves SelectedPointType at its default "P1", so callers should check
 * Confirmed or DialogResult before reading it.
 */
using System.Windows;

namespace _ELLENO
{
    public partial class SelectLinePointWindow : Window
    {
        public bool Confirmed { get; private set; }
        public string SelectedPointType { get; private set; }

        public SelectLinePointWindow()
        {
            InitializeComponent();
            Confirmed = false;
            SelectedPointType = "P1";
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = true;
            SelectedPointType = DeterminarPontoSelecionado();
            DialogResult = true;
            Close();
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = false;
            DialogResult = false;
            Close();
        }

        private string DeterminarPontoSelecionado()
        {
            if (rbP1.IsChecked == true)
                return "P1";
            if (rbMid.IsChecked == true)
                return "Mid";
            if (rbP2.IsChecked == true)
                return "P2";
            // Fallback when no radio button is checked, matching the constructor default.
            return "P1";
        }
    }
}

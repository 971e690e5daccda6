/*
 * Edits the two sizes of a plane, accepting only values greater than zero and exposing them as
 * TamanhoU and TamanhoV.
 */
using System.Windows;
using System.Windows.Controls;


namespace _ELLENO
{
    public partial class EditPlaneSizeWindow : Window
    {
        public bool Confirmed { get; private set; }
        public double TamanhoU { get; private set; }
        public double TamanhoV { get; private set; }

        public EditPlaneSizeWindow(double tamanhoUAtual, double tamanhoVAtual)
        {
            InitializeComponent();
            // Seeding the properties with the current sizes means a cancelled dialog still reports
            // the original values.
            TamanhoU = tamanhoUAtual;
            TamanhoV = tamanhoVAtual;
            Confirmed = false;

            // Uses three decimals in the current culture; the save handler parses with the same
            // culture.
            txtTamanhoU.Text = tamanhoUAtual.ToString("0.###");
            txtTamanhoV.Text = tamanhoVAtual.ToString("0.###");
        }

        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            // Zero, negative or unparsable input shows a warning and keeps the dialog open; V is
            // checked only once U is valid.
            if (!double.TryParse(txtTamanhoU.Text, out double valU) || valU <= 0)
            {
                MessageBox.Show("Valor de Tamanho U invalido. Insira um numero maior que zero.", "Erro", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!double.TryParse(txtTamanhoV.Text, out double valV) || valV <= 0)
            {
                MessageBox.Show("Valor de Tamanho V invalido. Insira um numero maior que zero.", "Erro", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            TamanhoU = valU;
            TamanhoV = valV;
            Confirmed = true;
            DialogResult = true;
        }

        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = false;
            DialogResult = false;
        }
    }
}

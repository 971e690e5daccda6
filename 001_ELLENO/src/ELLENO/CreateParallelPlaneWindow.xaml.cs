/*
 * Asks for a positive offset distance and a side, positive or negative, for a parallel plane,
 * returning them as Distance and SideSign once OK passes validation.
 */
using System.Windows;
using System.Windows.Controls;

namespace _ELLENO
{
    public partial class CreateParallelPlaneWindow : Window
    {
        public double Distance { get; private set; }
        public int SideSign { get; private set; } // +1 ou -1
        public bool Confirmed { get; private set; }

        public CreateParallelPlaneWindow()
        {
            InitializeComponent();
            cbSide.SelectedIndex = 0; // default "Positivo"
        }

        public CreateParallelPlaneWindow(double initialDistance, int initialSideSign)
        {
            InitializeComponent();

            txtDist.Text = initialDistance.ToString("0.###");
            // Any negative sign selects "Negativo"; zero or a positive value selects "Positivo".
            cbSide.SelectedIndex = (initialSideSign < 0 ? 1 : 0); // 0=Positivo, 1=Negativo
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Parses with the current culture, so the decimal separator must match system
            // settings; zero, negative or unparsable text keeps the dialog open.
            if (!double.TryParse(txtDist.Text, out double dist) || dist <= 0)
            {
                MessageBox.Show("Informe uma distância válida (maior que zero).",
                                "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Distance = dist;
            SideSign = (cbSide.SelectedIndex == 0) ? +1 : -1;
            Confirmed = true;

            DialogResult = true;
        }
    }
}

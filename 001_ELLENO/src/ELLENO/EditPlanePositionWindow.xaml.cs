/*
 * Takes an X, Y, Z position as free numbers with no range limits. The constructor shows the
 * current values while _isUpdating is raised, so the text-change handler ignores them. Apply
 * parses the three boxes in order; the first one that fails shows a warning, takes focus and
 * leaves the dialog open. Only when all three parse are the Position properties set and Confirmed
 * made true.
 */
using System.Windows;
using System.Windows.Controls;

namespace _ELLENO
{
    public partial class EditPlanePositionWindow : Window
    {
        private bool _isUpdating = false;

        public bool Confirmed { get; private set; }
        public double PositionX { get; private set; }
        public double PositionY { get; private set; }
        public double PositionZ { get; private set; }

        public EditPlanePositionWindow()
        {
            InitializeComponent();
            Confirmed = false;
        }

        public EditPlanePositionWindow(double posX, double posY, double posZ)
        {
            InitializeComponent();
            Confirmed = false;

            _isUpdating = true;
            // "0.######" rounds to six decimal places using the current culture's separator, so
            // 1.23456789 appears as 1.234568.
            txtPosX.Text = posX.ToString("0.######");
            txtPosY.Text = posY.ToString("0.######");
            txtPosZ.Text = posZ.ToString("0.######");
            _isUpdating = false;
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdating) return;
        }

        private void btnAplicar_Click(object sender, RoutedEventArgs e)
        {
            double posX = 0, posY = 0, posZ = 0;
            // Parsing uses the current culture, matching the format used to fill the boxes.
            if (!double.TryParse(txtPosX.Text, out posX))
            {
                MessageBox.Show("Valor X invalido. Insira um numero valido.", "Erro", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtPosX.Focus();
                return;
            }
            if (!double.TryParse(txtPosY.Text, out posY))
            {
                MessageBox.Show("Valor Y invalido. Insira um numero valido.", "Erro", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtPosY.Focus();
                return;
            }
            if (!double.TryParse(txtPosZ.Text, out posZ))
            {
                MessageBox.Show("Valor Z invalido. Insira um numero valido.", "Erro", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtPosZ.Focus();
                return;
            }
            
            PositionX = posX;
            PositionY = posY;
            PositionZ = posZ;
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

/*
 * A window that shows how far apart two 3D points are. It lists the straight-line distance, both
 * points' coordinates and the absolute difference on each axis. The owner can refresh the figures
 * in place through AtualizarResultados. Two events tell the owner when the user asks to clear and
 * measure again, and when the window is closed.
 */
using System;
using System.Windows;
using System.Windows.Media.Media3D;

namespace _ELLENO
{
    public partial class MeasureResultWindow : Window
    {
        public event Action OnLimparENovaMedicao;
        public event Action OnFecharComLimpezaCompleta;

        public MeasureResultWindow(Point3D ponto1, Point3D ponto2)
        {
            InitializeComponent();
            AtualizarResultados(ponto1, ponto2);
        }

        public void AtualizarResultados(Point3D ponto1, Point3D ponto2)
        {
            // Deltas are absolute, so the order of the points does not matter. From (0,0,0) to
            // (3,4,0), the distance is 5 and the deltas are 3, 4 and 0.
            double distanciaTotal = (ponto2 - ponto1).Length;
            double deltaX = Math.Abs(ponto2.X - ponto1.X);
            double deltaY = Math.Abs(ponto2.Y - ponto1.Y);
            double deltaZ = Math.Abs(ponto2.Z - ponto1.Z);

            // The format shows up to six decimals and drops trailing zeros, so 2.5 is shown as
            // "2.5" and 5 as "5".
            txtDistanciaLinear.Text = $"{distanciaTotal:0.######} unidades";
            txtPonto1X.Text = $"{ponto1.X:0.######}";
            txtPonto1Y.Text = $"{ponto1.Y:0.######}";
            txtPonto1Z.Text = $"{ponto1.Z:0.######}";

            txtPonto2X.Text = $"{ponto2.X:0.######}";
            txtPonto2Y.Text = $"{ponto2.Y:0.######}";
            txtPonto2Z.Text = $"{ponto2.Z:0.######}";

            txtDeltaX.Text = $"{deltaX:0.######}";
            txtDeltaY.Text = $"{deltaY:0.######}";
            txtDeltaZ.Text = $"{deltaZ:0.######}";
        }

        private void LimparCampos()
        {
            txtDistanciaLinear.Text = "Aguardando medicao...";
            txtPonto1X.Text = "-";
            txtPonto1Y.Text = "-";
            txtPonto1Z.Text = "-";
            txtPonto2X.Text = "-";
            txtPonto2Y.Text = "-";
            txtPonto2Z.Text = "-";
            txtDeltaX.Text = "-";
            txtDeltaY.Text = "-";
            txtDeltaZ.Text = "-";
        }

        /// <summary>
        /// The fields are reset before the event is raised, and the null-conditional call skips the
        /// event when nobody has subscribed.
        /// </summary>
        private void BtnLimparMedicao_Click(object sender, RoutedEventArgs e)
        {
            LimparCampos();
            OnLimparENovaMedicao?.Invoke();
        }

        private void BtnFechar_Click(object sender, RoutedEventArgs e)
        {
            // The owner's cleanup handlers run before Close, while the window is still open.
            OnFecharComLimpezaCompleta?.Invoke();
            this.Close();
        }
    }
}

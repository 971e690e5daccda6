/*
 * Edits three inclination angles, each limited to -180..180 degrees, through paired sliders and
 * text boxes that mirror one another. The _isUpdating flag stops a slider change from rewriting
 * its text box and that write then re-triggering the slider. It also silences both handlers while
 * the constructor loads the initial values. On Apply, the typed text is preferred over the slider
 * value; it is clamped and stored in the Inclination properties, with Confirmed set.
 */
using System.Windows;
using System.Windows.Controls;

namespace _ELLENO
{
    public partial class EditPlaneInclinationWindow : Window
    {
        /// <summary>
        /// Re-entrancy guard shared by both change handlers and the constructor; it must return to
        /// false after each update or all later syncing stops.
        /// </summary>
        private bool _isUpdating = false;

        public bool Confirmed { get; private set; }
        public double InclinationX { get; private set; }
        public double InclinationY { get; private set; }
        public double InclinationZ { get; private set; }

        public EditPlaneInclinationWindow()
        {
            InitializeComponent();
            Confirmed = false;
        }

        public EditPlaneInclinationWindow(double incX, double incY, double incZ)
        {
            InitializeComponent();
            Confirmed = false;
            
            _isUpdating = true;
            sliderIncX.Value = ClampAngle(incX);
            sliderIncY.Value = ClampAngle(incY);
            sliderIncZ.Value = ClampAngle(incZ);
            
            txtIncX.Text = sliderIncX.Value.ToString("0.##");
            txtIncY.Text = sliderIncY.Value.ToString("0.##");
            txtIncZ.Text = sliderIncZ.Value.ToString("0.##");
            _isUpdating = false;
        }

        /// <summary>
        /// Clamps rather than wraps: 200 becomes 180 and -190 becomes -180.
        /// </summary>
        private double ClampAngle(double angle)
        {
            if (angle < -180) return -180;
            if (angle > 180) return 180;
            return angle;
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdating) return;
            _isUpdating = true;
            
            if (sender == sliderIncX) txtIncX.Text = sliderIncX.Value.ToString("0.##");
            else if (sender == sliderIncY) txtIncY.Text = sliderIncY.Value.ToString("0.##");
            else if (sender == sliderIncZ) txtIncZ.Text = sliderIncZ.Value.ToString("0.##");
            
            _isUpdating = false;
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdating) return;
            _isUpdating = true;
            
            // Only the text box that raised the event updates its slider. Text that does not
            // parse, such as a lone "-" while typing, leaves the slider where it was.
            if (double.TryParse(txtIncX.Text, out double val) && sender == txtIncX) sliderIncX.Value = ClampAngle(val);
            else if (double.TryParse(txtIncY.Text, out double valY) && sender == txtIncY) sliderIncY.Value = ClampAngle(valY);
            else if (double.TryParse(txtIncZ.Text, out double valZ) && sender == txtIncZ) sliderIncZ.Value = ClampAngle(valZ);
            
            _isUpdating = false;
        }

        private void btnAplicar_Click(object sender, RoutedEventArgs e)
        {
            double incX = 0, incY = 0, incZ = 0;
            // An unparsable text box falls back to its slider's value instead of showing an error.
            if (!double.TryParse(txtIncX.Text, out incX)) incX = sliderIncX.Value;
            if (!double.TryParse(txtIncY.Text, out incY)) incY = sliderIncY.Value;
            if (!double.TryParse(txtIncZ.Text, out incZ)) incZ = sliderIncZ.Value;
            
            InclinationX = ClampAngle(incX);
            InclinationY = ClampAngle(incY);
            InclinationZ = ClampAngle(incZ);
            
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

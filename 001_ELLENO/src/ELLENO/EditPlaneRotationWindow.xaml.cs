/*
 * Edits three rotation angles through paired sliders and text boxes, with _isUpdating keeping each
 * pair from feeding changes back into itself. Initial values and final results are wrapped into
 * 0..360 by NormalizeAngle. Typed text, by contrast, is only clamped to 0..360 when pushed to a
 * slider. On OK the typed text is preferred over the slider value, normalized, and stored in the
 * Rotation properties, with Confirmed set.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace _ELLENO
{
    public partial class EditPlaneRotationWindow : Window
    {
        private bool _isUpdating = false;

        public bool Confirmed { get; private set; }
        public double RotationX { get; private set; }
        public double RotationY { get; private set; }
        public double RotationZ { get; private set; }

        public EditPlaneRotationWindow()
        {
            InitializeComponent();
            Confirmed = false;
        }

        public EditPlaneRotationWindow(double rotX, double rotY, double rotZ)
        {
            InitializeComponent();
            Confirmed = false;
            
            _isUpdating = true;
            sliderRotX.Value = NormalizeAngle(rotX);
            sliderRotY.Value = NormalizeAngle(rotY);
            sliderRotZ.Value = NormalizeAngle(rotZ);
            
            txtRotX.Text = sliderRotX.Value.ToString("0.##");
            txtRotY.Text = sliderRotY.Value.ToString("0.##");
            txtRotZ.Text = sliderRotZ.Value.ToString("0.##");
            _isUpdating = false;
        }

        /// <summary>
        /// Wraps any finite angle into [0, 360): -30 becomes 330, 725 becomes 5 and 360 becomes 0;
        /// infinities map to 0.
        /// </summary>
        private double NormalizeAngle(double angle)
        {
            if (double.IsInfinity(angle)) return 0;
            // The remainder keeps the sign of the input, so a negative result still needs the loop
            // below to land in range.
            angle %= 360;
            while (angle < 0) angle += 360;
            while (angle >= 360) angle -= 360;
            return angle;
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdating) return;
            _isUpdating = true;
            
            if (sender == sliderRotX) txtRotX.Text = sliderRotX.Value.ToString("0.##");
            else if (sender == sliderRotY) txtRotY.Text = sliderRotY.Value.ToString("0.##");
            else if (sender == sliderRotZ) txtRotZ.Text = sliderRotZ.Value.ToString("0.##");
            
            _isUpdating = false;
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdating) return;
            _isUpdating = true;
            
            // Out-of-range text is clamped here, not wrapped: typing 400 moves the slider to 360,
            // while OK later normalizes the same text to 40. Text that does not parse leaves the
            // slider unchanged.
            if (double.TryParse(txtRotX.Text, out double val) && sender == txtRotX) sliderRotX.Value = Math.Max(0, Math.Min(360, val));
            else if (double.TryParse(txtRotY.Text, out double valY) && sender == txtRotY) sliderRotY.Value = Math.Max(0, Math.Min(360, valY));
            else if (double.TryParse(txtRotZ.Text, out double valZ) && sender == txtRotZ) sliderRotZ.Value = Math.Max(0, Math.Min(360, valZ));
            
            _isUpdating = false;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            double rotX = 0, rotY = 0, rotZ = 0;
            // Unparsable text falls back to the slider value.
            if (!double.TryParse(txtRotX.Text, out rotX)) rotX = sliderRotX.Value;
            if (!double.TryParse(txtRotY.Text, out rotY)) rotY = sliderRotY.Value;
            if (!double.TryParse(txtRotZ.Text, out rotZ)) rotZ = sliderRotZ.Value;
            
            RotationX = NormalizeAngle(rotX);
            RotationY = NormalizeAngle(rotY);
            RotationZ = NormalizeAngle(rotZ);
            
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

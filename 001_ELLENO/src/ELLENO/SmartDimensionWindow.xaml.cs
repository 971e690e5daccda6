/*
 * Modal dialog that shows a geometry's type, name and current value and asks for a new positive
 * number. On OK the text is parsed with either comma or dot as the decimal mark. Valid input sets
 * Confirmed and ResultValue and closes the dialog, while invalid input shows a warning and keeps
 * it open. ResultValue starts as the current value, so it stays unchanged after Cancel.
 */
using System;
using System.Globalization;
using System.Windows;

namespace _ELLENO
{
    public partial class SmartDimensionWindow : Window
    {
        public bool Confirmed { get; private set; }
        public double ResultValue { get; private set; }

        public SmartDimensionWindow(string tipoGeometria, string nomeGeometria, double valorAtual, string labelValor)
        {
            InitializeComponent();
            ConfigurarInterface(tipoGeometria, nomeGeometria, valorAtual, labelValor);
        }

        private void ConfigurarInterface(string tipoGeometria, string nomeGeometria, double valorAtual, string labelValor)
        {
            txtTipoGeometria.Text = tipoGeometria;
            txtNomeGeometria.Text = nomeGeometria;
            // Invariant format with up to six decimals and no trailing zeros, so 12.5 shows as
            // "12.5" and 1/3 as "0.333333".
            txtValor.Text = valorAtual.ToString("0.######", CultureInfo.InvariantCulture);
            txtUnidade.Text = "Unidades";

            Confirmed = false;
            ResultValue = valorAtual;

            // Selecting the text lets the first keystroke replace the current value.
            txtValor.SelectAll();
            txtValor.Focus();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            if (ValidarEConfirmar())
            {
                DialogResult = true;
                Close();
            }
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = false;
            DialogResult = false;
            Close();
        }

        private bool ValidarEConfirmar()
        {
            string texto = txtValor.Text;

            if (string.IsNullOrWhiteSpace(texto))
            {
                MessageBox.Show("Informe um valor numerico.", "Medir Inteligente", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Commas become dots, so "2,5" parses as 2.5, and "1,000" becomes "1.000", which reads
            // as 1. Zero, negatives and unparsable text are all rejected.
            if (!double.TryParse(texto.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double valor) || valor <= 0)
            {
                MessageBox.Show("Valor invalido. Informe um numero positivo.", "Medir Inteligente", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            Confirmed = true;
            ResultValue = valor;
            return true;
        }
    }
}

/*
 * Collects the parameters of a circular pattern: instance count, total and starting angle, radius,
 * equal-spacing flag, axis and instances to skip. It exposes them as read-only properties for the
 * caller. The OK handler parses the fields in order and stops at the first invalid one with a
 * warning. Only after every field passes does it set Confirmed and close with a true DialogResult.
 * Callers should read the properties only when Confirmed is true, because a failed attempt can
 * leave earlier fields already assigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using System.Globalization;

namespace _ELLENO
{
    /// <summary>
    /// Dialogo para configurar um padrao circular de geometrias no 2D:
    /// - Quantidade de instancias
    /// - Angulo total e angulo inicial
    /// - Raio de rotacao
    /// - Opcional: espacamento angular igual ou manual
    /// - Eixo de rotacao
    /// - Opcionalmente ignorar algumas instancias
    /// </summary>
    public partial class CircularPatternWindow : Window
    {
        /// <summary>
        /// Stays false unless the OK handler got through every check; cancelling leaves it false.
        /// </summary>
        public bool Confirmed { get; private set; }

        public int Quantidade { get; private set; }
        public double AnguloTotal { get; private set; }
        public double AnguloInicial { get; private set; }
        public double Raio { get; private set; }
        public bool EspacamentoIgual { get; private set; }
        public int EixoIndex { get; private set; }
        /// <summary>
        /// One-based instance numbers to skip, each within 1..Quantidade; empty when none were
        /// entered.
        /// </summary>
        public List<int> InstanciasIgnoradas { get; private set; }

        public CircularPatternWindow(double raioSugerido)
        {
            InitializeComponent();

            Confirmed = false;
            InstanciasIgnoradas = new List<int>();

            // Uses invariant culture with up to six decimals, so 12.5 shows as "12.5" on any
            // system culture, matching the invariant parsing in the OK handler.
            txtRaio.Text = raioSugerido.ToString("0.######", CultureInfo.InvariantCulture);
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            int qtd;
            if (!int.TryParse(txtQuantidade.Text.Trim(), out qtd) || qtd < 1)
            {
                MessageBox.Show("Quantidade de instancias deve ser um inteiro positivo.",
                                "Validacao", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Quantidade = qtd;

            double anguloTotal;
            // Commas become dots before invariant parsing, so "22,5" reads as 22.5; accepted
            // values are above 0 and up to and including 360.
            if (!double.TryParse(txtAnguloTotal.Text.Trim().Replace(',', '.'),
                                 NumberStyles.Any, CultureInfo.InvariantCulture, out anguloTotal) ||
                anguloTotal <= 0 || anguloTotal > 360)
            {
                MessageBox.Show("Angulo total deve ser um valor entre 0 e 360 graus.",
                                "Validacao", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            AnguloTotal = anguloTotal;

            double anguloInicial;
            // There is no range check here, so negative or above-360 starting angles pass through
            // unchanged.
            if (!double.TryParse(txtAnguloInicial.Text.Trim().Replace(',', '.'),
                                 NumberStyles.Any, CultureInfo.InvariantCulture, out anguloInicial))
            {
                MessageBox.Show("Angulo inicial deve ser um valor numerico.",
                                "Validacao", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            AnguloInicial = anguloInicial;

            double raio;
            if (!double.TryParse(txtRaio.Text.Trim().Replace(',', '.'),
                                 NumberStyles.Any, CultureInfo.InvariantCulture, out raio) ||
                raio <= 0)
            {
                MessageBox.Show("Raio deve ser um valor positivo.",
                                "Validacao", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Raio = raio;

            EspacamentoIgual = chkEspacamentoIgual.IsChecked == true;
            // Stays -1 when no axis is selected in the combo box.
            EixoIndex = cmbEixo.SelectedIndex;

            // parse das instancias ignoradas: lista "1, 3,5"
            InstanciasIgnoradas = new List<int>();
            string txt = txtIgnorar.Text.Trim();
            if (!string.IsNullOrEmpty(txt))
            {
                // Commas, semicolons and spaces all separate entries. Tokens that are not integers
                // or fall outside 1..qtd are dropped silently, and repeats are kept: with qtd = 4,
                // "0, 2;2 5" yields [2, 2].
                var parts = txt.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var p in parts)
                {
                    int idx;
                    if (int.TryParse(p.Trim(), out idx))
                    {
                        if (idx >= 1 && idx <= qtd)
                            InstanciasIgnoradas.Add(idx);
                    }
                }
            }

            Confirmed = true;
            this.DialogResult = true;
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Confirmed = false;
            this.DialogResult = false;
            this.Close();
        }
    }
}

// Stand-in for the host program SIA: its device registration form, as the editor calls it by name.
// Confirmed devices are kept in memory for as long as the host runs.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace SIA
{
    public class frmCadastroNovoDispositivo : Form
    {
        private class Dispositivo
        {
            public string IdArquivo;
            public string IdModelo;
            public string IdSensor;
            public string NomeSensor;
            public string DistanciaSensorPlano;
            public int IdEmpresa;
        }

        private static readonly List<Dispositivo> _dispositivos = new List<Dispositivo>();
        private readonly Dispositivo _novo;

        public frmCadastroNovoDispositivo(string idArquivo, string idModelo, string idSensor, string nomeSensor)
        {
            _novo = new Dispositivo { IdArquivo = idArquivo, IdModelo = idModelo, IdSensor = idSensor, NomeSensor = nomeSensor };
            Text = "Cadastrar Novo Dispositivo";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
        }

        public string DistanciaSensorPlano { get; set; }
        public int TotalSensoresProjeto { get; set; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            var painel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(12) };
            foreach (string linha in new[]
            {
                "Id Arquivo: " + _novo.IdArquivo,
                "Id Modelo (STL): " + _novo.IdModelo,
                "Id Sensor: " + _novo.IdSensor,
                "Sensor: " + _novo.NomeSensor,
                "Distancia sensor-plano: " + DistanciaSensorPlano,
                "Sensores no projeto: " + TotalSensoresProjeto
            })
            {
                painel.Controls.Add(new Label { Text = linha, AutoSize = true });
            }
            var confirmar = new Button { Text = "Cadastrar", DialogResult = DialogResult.OK };
            var cancelar = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel };
            painel.Controls.Add(confirmar);
            painel.Controls.Add(cancelar);
            AcceptButton = confirmar;
            CancelButton = cancelar;
            Controls.Add(painel);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            if (DialogResult != DialogResult.OK) return;
            _novo.DistanciaSensorPlano = DistanciaSensorPlano;
            _novo.IdEmpresa = gv.GlobalVariables.id_empresaUsuarioLogado;
            _dispositivos.Add(_novo);
        }

        /// <summary>Exclui os dispositivos guardados deste arquivo e sensor (da empresa); devolve quantos excluiu.</summary>
        public static int ExcluirDispositivoPermanentePorSensorId(string idArquivo, string idSensor, int idEmpresa)
        {
            return _dispositivos.RemoveAll(d => d.IdArquivo == idArquivo && d.IdSensor == idSensor && d.IdEmpresa == idEmpresa);
        }
    }
}

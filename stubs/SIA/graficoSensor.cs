// Stand-in for the host program SIA: its sensor results form, opened by the editor by name.
using System.Drawing;
using System.Windows.Forms;

namespace SIA.Visual.graficoSensor
{
    public class graficoSensor : Form
    {
        public graficoSensor()
        {
            Text = "Resultados do Sensor";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(480, 320);
            Controls.Add(new Label
            {
                Text = "Resultados de simulacao e 3D do sensor.\nO SIA real os traz; este stand-in nao tem resultados.",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            });
        }
    }
}

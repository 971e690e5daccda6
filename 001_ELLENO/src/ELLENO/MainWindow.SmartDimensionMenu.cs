/*
 * Handles the smart-dimension menu click: it turns off any other active mode, turns on smart
 * dimension mode and logs the change.
 */
using System.Windows;

namespace _ELLENO
{
    public partial class MainWindow
    {
        private void MenuMedirInteligente_Click(object sender, RoutedEventArgs e)
        {
            DesativarTodosModosAtivos();
            _isSmartDimensionMode = true;
            RegistrarAcao("Medicao", "Modo Medir Inteligente ativado — selecione uma geometria de esboco");
        }
    }
}

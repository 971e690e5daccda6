// Stand-in for the host program SIA (not in this repository): it does the host's part and no more,
// signing a company in and opening the ELLENO editor.
using System;

namespace SIA
{
    internal static class Program
    {
        /// <summary>Sem argumentos: editor vazio. Com tres (sensorId stlPath connectionString): o sensor e o seu STL.</summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // Empresa do usuario logado, como o login do SIA deixaria.
            gv.GlobalVariables.id_empresaUsuarioLogado = 1;

            _ELLENO.MainWindow editor = args.Length == 3
                ? new _ELLENO.MainWindow(int.Parse(args[0]), args[1], args[2])
                : new _ELLENO.MainWindow();
            editor.ShowDialog();
        }
    }
}

// Stand-in for the host program SIA: its global variables, of which the editor reads the logged-in company.
namespace gv
{
    public static class GlobalVariables
    {
        public static int id_empresaUsuarioLogado;
    }
}

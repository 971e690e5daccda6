// Stand-in for HelixToolkit.Wpf (no registry here serves it); see README. Written from ELLENO's calls.
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public static class MaterialHelper
    {
        /// <summary>Material difuso (congelado) da cor informada; o alfa da cor da a transparencia.</summary>
        public static Material CreateMaterial(Color color)
        {
            var material = new DiffuseMaterial(new SolidColorBrush(color));
            material.Freeze();
            return material;
        }
    }

    public static class Materials
    {
        public static readonly Material Red = MaterialHelper.CreateMaterial(Colors.Red);
        public static readonly Material Orange = MaterialHelper.CreateMaterial(Colors.Orange);
    }
}

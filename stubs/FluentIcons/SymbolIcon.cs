// Stand-in for FluentIcons.Wpf (not served here); see README. Written from ELLENO's calls.
using System.Windows.Controls;
using System.Windows.Media;
using FluentIcons.Common;

namespace FluentIcons.Wpf
{
    /// <summary>Icone de menu: mostra o glifo Unicode do simbolo (a variante so e guardada).</summary>
    public class SymbolIcon : TextBlock
    {
        private Symbol _symbol;

        public SymbolIcon()
        {
            FontFamily = new FontFamily("Segoe UI Symbol");
        }

        public Symbol Symbol
        {
            get { return _symbol; }
            set
            {
                _symbol = value;
                Text = char.ConvertFromUtf32((int)value);
            }
        }

        public IconVariant IconVariant { get; set; }
    }
}

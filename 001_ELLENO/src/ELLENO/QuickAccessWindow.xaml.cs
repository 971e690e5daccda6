/*
 * Command palette: the caller hands over named commands, the user types to filter them, and the
 * chosen command's action is stored for the caller rather than run here. Each text change rebuilds
 * _filteredCommands from _allCommands, ranks the matches and shows them in lstSugestoes with the
 * first one selected. Enter or a double-click copies the selected command's action into
 * PendingAction and closes the window. Escape closes without touching PendingAction, so the caller
 * should read it once the window has closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace _ELLENO
{
    public partial class QuickAccessWindow : Window
    {
        /// <summary>
        /// Set by the first close request so that later Escape, Enter or double-click events do
        /// nothing.
        /// </summary>
        private bool _isClosing;
        private Action _pendingAction;
        public Action PendingAction => _pendingAction;

        /// <summary>
        /// ShortcutDisplay and CategoryDisplay give an empty string when the value is null or
        /// empty, otherwise a wrapped value: shortcut Ctrl+S gives "(Ctrl+S)", and category View
        /// gives "[View]".
        /// </summary>
        public class QuickAccessCommand
        {
            public string DisplayName { get; set; }
            public string Shortcut { get; set; }
            public string Category { get; set; }
            public Action ExecuteAction { get; set; }

            public string ShortcutDisplay
            {
                get { return string.IsNullOrEmpty(Shortcut) ? string.Empty : "(" + Shortcut + ")"; }
            }

            public string CategoryDisplay
            {
                get { return string.IsNullOrEmpty(Category) ? string.Empty : "[" + Category + "]"; }
            }
        }

        private List<QuickAccessCommand> _allCommands = new List<QuickAccessCommand>();
        private List<QuickAccessCommand> _filteredCommands = new List<QuickAccessCommand>();

        public QuickAccessWindow()
        {
            InitializeComponent();
            ConfigurarEventos();
        }

        private void ConfigurarEventos()
        {
            this.Loaded += QuickAccessWindow_Loaded;
            this.PreviewKeyDown += QuickAccessWindow_PreviewKeyDown;
            txtComando.TextChanged += TxtComando_TextChanged;
            lstSugestoes.MouseDoubleClick += LstSugestoes_MouseDoubleClick;
        }

        /// <summary>
        /// A null argument keeps the previous commands. The commands are copied into a new list
        /// sorted by DisplayName, so later changes to the caller's list are not seen, and the shown
        /// list only updates on the next text change.
        /// </summary>
        public void DefinirComandos(List<QuickAccessCommand> comandos)
        {
            if (comandos == null) return;
            _allCommands = new List<QuickAccessCommand>(comandos.OrderBy(c => c.DisplayName));
        }

        private void QuickAccessWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (txtComando != null)
            {
                txtComando.Focus();
                Keyboard.Focus(txtComando);
            }
        }

        /// <summary>
        /// Runs at the window's preview stage, so these keys are taken before the text box sees
        /// them; other keys reach the text box. With Alt held, the key arrives as Key.System and
        /// the real key is in SystemKey.
        /// </summary>
        private void QuickAccessWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            if (key == Key.Escape)
            {
                FecharFormulario();
                e.Handled = true;
                return;
            }

            if (key == Key.Enter || key == Key.Return)
            {
                ExecutarComandoSelecionado();
                e.Handled = true;
                return;
            }

            if (key == Key.Down)
            {
                NavegarListaAbaixo();
                e.Handled = true;
                return;
            }

            if (key == Key.Up)
            {
                NavegarListaAcima();
                e.Handled = true;
                return;
            }
        }

        private void TxtComando_TextChanged(object sender, TextChangedEventArgs e)
        {
            FiltrarComandos();
        }

        private void LstSugestoes_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ExecutarComandoSelecionado();
        }

        /// <summary>
        /// Empty or whitespace-only text hides the list. Matching ignores case: the filter is
        /// lower-cased once, and each command is lower-cased as it is tested.
        /// </summary>
        private void FiltrarComandos()
        {
            var textoDigitado = txtComando.Text;
            if (string.IsNullOrEmpty(textoDigitado))
            {
                OcultarLista();
                return;
            }

            var filtro = textoDigitado.Trim().ToLowerInvariant();
            if (filtro.Length == 0)
            {
                OcultarLista();
                return;
            }

            // Matches are sorted by match quality, then by name. For the filter "plano", "Plano"
            // (0) comes before "Planos" (1), which comes before "Novo plano" (3).
            _filteredCommands = _allCommands
                .Where(c => CorrespondeAoFiltro(c, filtro))
                .OrderBy(c => ObterPrioridadeFiltro(c, filtro))
                .ThenBy(c => c.DisplayName)
                .ToList();

            if (_filteredCommands.Count == 0)
            {
                OcultarLista();
                return;
            }

            ExibirLista();
        }

        private int ObterPrioridadeFiltro(QuickAccessCommand cmd, string filtro)
        {
            if (cmd == null) return 99;

            var displayLower = cmd.DisplayName != null ? cmd.DisplayName.ToLowerInvariant() : string.Empty;
            var shortcutLower = cmd.Shortcut != null ? cmd.Shortcut.ToLowerInvariant() : string.Empty;

            if (displayLower == filtro) return 0;
            if (displayLower.StartsWith(filtro)) return 1;
            // Priority 2 is for commands whose shortcut starts with the filter while their name
            // does not.
            if (!string.IsNullOrEmpty(shortcutLower) && shortcutLower.StartsWith(filtro)) return 2;
            return 3;
        }

        private bool CorrespondeAoFiltro(QuickAccessCommand cmd, string filtro)
        {
            if (cmd == null) return false;

            // A command matches when its name contains the filter anywhere or its shortcut begins
            // with it.
            if (!string.IsNullOrEmpty(cmd.DisplayName) && cmd.DisplayName.ToLowerInvariant().Contains(filtro)) return true;
            if (!string.IsNullOrEmpty(cmd.Shortcut) && cmd.Shortcut.ToLowerInvariant().StartsWith(filtro)) return true;

            return false;
        }

        private void ExibirLista()
        {
            lstSugestoes.ItemsSource = _filteredCommands;
            lstSugestoes.Visibility = Visibility.Visible;
            separadorLista.Visibility = Visibility.Visible;

            if (_filteredCommands.Count > 0)
            {
                lstSugestoes.SelectedIndex = 0;
            }
        }

        private void OcultarLista()
        {
            // The list is detached before _filteredCommands is cleared, so the ListBox is not left
            // bound to the emptied list.
            lstSugestoes.ItemsSource = null;
            lstSugestoes.Visibility = Visibility.Collapsed;
            separadorLista.Visibility = Visibility.Collapsed;
            _filteredCommands.Clear();
        }

        private void NavegarListaAbaixo()
        {
            if (lstSugestoes.Visibility != Visibility.Visible) return;
            if (_filteredCommands.Count == 0) return;

            int indice = lstSugestoes.SelectedIndex;
            // Stops at the last item instead of wrapping; the scroll still runs so the selection
            // stays visible.
            if (indice < _filteredCommands.Count - 1)
            {
                lstSugestoes.SelectedIndex = indice + 1;
            }
            lstSugestoes.ScrollIntoView(lstSugestoes.SelectedItem);
        }

        private void NavegarListaAcima()
        {
            if (lstSugestoes.Visibility != Visibility.Visible) return;
            if (_filteredCommands.Count == 0) return;

            int indice = lstSugestoes.SelectedIndex;
            // Stops at the first item instead of wrapping.
            if (indice > 0)
            {
                lstSugestoes.SelectedIndex = indice - 1;
            }
            lstSugestoes.ScrollIntoView(lstSugestoes.SelectedItem);
        }

        private void ExecutarComandoSelecionado()
        {
            var selecionado = lstSugestoes.SelectedItem as QuickAccessCommand;
            if (selecionado == null) return;

            // Setting Text fires TextChanged and refilters the list at once. The chosen command is
            // already held in selecionado, so its action is still the one stored.
            txtComando.Text = selecionado.DisplayName;
            _pendingAction = selecionado.ExecuteAction;

            FecharFormulario();
        }

        private void FecharFormulario()
        {
            if (_isClosing) return;
            _isClosing = true;

            try
            {
                // Any exception from Close is ignored, and _isClosing stays true so no second
                // attempt is made.
                this.Close();
            }
            catch { }
        }
    }
}

/*
 * Builds the catalog of quick-access commands for the main window, each pairing a display name, a
 * short shortcut string and a category with an action. Many actions just call an existing menu
 * click handler with null sender and arguments. The others work directly on the shared selection
 * fields (_selectedPlaneMesh, _selectedSensor, _selectedStlEntry, _activeSketch): they show a
 * message and stop when nothing is selected, otherwise they act, log through RegistrarAcao and
 * refresh the tree with PopulateDesignTree. Plane actions first look up the plane's component
 * record in _planeComponents and its index in _planeMeshes to get a display name. A cached sensor
 * total is also kept here.
 */
using HelixToolkit.Wpf;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

namespace _ELLENO
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// STL entry that the Remove and Show/Hide STL commands act on; Deselecionar sets it back
        /// to null.
        /// </summary>
        private StlModelEntry _selectedStlEntry;
        /// <summary>
        /// Only checked for null in the plane show/hide command; while it is null that command does
        /// nothing.
        /// </summary>
        private ModelVisual3D _planeVisualRoot;
        /// <summary>
        /// Selected plane, used as the key into _planeComponents and for its position in
        /// _planeMeshes; every plane move, size, rotate, tilt and show/hide command needs it set.
        /// </summary>
        private ModelVisual3D _selectedPlaneMesh;
        /// <summary>
        /// Selected sensor sphere; Deselecionar sets its material to Materials.Red before clearing
        /// it.
        /// </summary>
        private SphereVisual3D _selectedSensor;
        /// <summary>
        /// Sketch that the rename and link/unlink commands act on; Ativar Esboco only fills it when
        /// it is still null.
        /// </summary>
        private SketchEntry _activeSketch;
        /// <summary>
        /// Cached copy of the sensor count, written only by CalcularTotalSensoresProjeto.
        /// </summary>
        private int _totalSensoresProjeto;

        /// <summary>
        /// A new list is built on every call. Each action captures this window and reads the
        /// selection fields when it runs, not when the list is built. Handlers called with (null,
        /// null) must not depend on sender or event args. Shortcut may be null, as for Limpar
        /// Plano. Some handlers are reachable from more than one entry, e.g.
        /// MenuGeometriaLinhaArestaStl_Click from both Converter Entidades and Linha por STL, and
        /// MenuAbrirSTL_Click from Abrir STL and Carregar STL.
        /// </summary>
        private List<QuickAccessWindow.QuickAccessCommand> CriarComandosQuickAccess()
        {
            return new List<QuickAccessWindow.QuickAccessCommand>()
            {
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Novo Projeto", Shortcut = "AR", Category = "Arquivo", ExecuteAction = () => { MenuNovoProjeto_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Abrir STL", Shortcut = "AS", Category = "Arquivo", ExecuteAction = () => { MenuAbrirSTL_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Abrir Projeto", Shortcut = "AP", Category = "Arquivo", ExecuteAction = () => { MenuAbrirProjeto_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Salvar Projeto", Shortcut = "SV", Category = "Arquivo", ExecuteAction = () => { MenuSalvarProjeto_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Salvar Projeto Como", Shortcut = "SC", Category = "Arquivo", ExecuteAction = () => { MenuSalvarProjetoComo_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Novo Plano", Shortcut = "PL", Category = "Planos", ExecuteAction = () => { MenuNovoPlano_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Plano Paralelo", Shortcut = "PP", Category = "Planos", ExecuteAction = () => { MenuCriarPlanoParalelo_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Alinhar Plano", Shortcut = "PA", Category = "Planos", ExecuteAction = () => { MenuDeixarPlanoParalelo_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Plano Perpendicular L", Shortcut = "PPL", Category = "Planos", ExecuteAction = () => { MenuPlanoPerpendicularLinha_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Vincular Plano a STL", Shortcut = "PV", Category = "Planos", ExecuteAction = () => { MenuVincularPlano_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Desvincular Plano", Shortcut = "PD", Category = "Planos", ExecuteAction = () => { MenuDesvincularPlano_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Mover Plano", Shortcut = "PM", Category = "Planos", ExecuteAction = () => {
                    // Without a selected plane the user is told and nothing changes.
                    if (_selectedPlaneMesh == null) { MessageBox.Show("Selecione um plano no TreeView antes de mover."); return; }
                    // A plane with no component record returns silently, with no message.
                    if (!_planeComponents.TryGetValue(_selectedPlaneMesh, out var comp)) return;
                    // The index is used only to get the display name for the log entry.
                    int idx = _planeMeshes.IndexOf(_selectedPlaneMesh);
                    string name = GetPlaneDisplayName(idx);
                    // The dialog starts with the plane's current origin so an unedited confirm
                    // keeps the position.
                    var moveWindow = new EditPlanePositionWindow(comp.Origin.X, comp.Origin.Y, comp.Origin.Z);
                    moveWindow.Owner = this;
                    // Both a true dialog result and Confirmed are required; on cancel the
                    // component keeps its old origin.
                    if (moveWindow.ShowDialog() != true || !moveWindow.Confirmed) return;
                    // The old origin is saved before it is overwritten so the move delta can be
                    // computed.
                    var oldOrigin = comp.Origin;
                    comp.Origin = new Point3D(moveWindow.PositionX, moveWindow.PositionY, moveWindow.PositionZ);
                    // Delta is new minus old origin, e.g. from (0,0,0) to (10,0,5) gives (10,0,5)
                    // with length about 11.18.
                    var delta = comp.Origin - oldOrigin;
                    // Rebuilds the mesh at the new origin using the average of each axis's two
                    // half-extents, e.g. HalfUPos 30 and HalfUNeg 10 pass 20 for U.
                    RebuildSpecificPlaneFromExtents(_selectedPlaneMesh, (comp.HalfUPos + comp.HalfUNeg) / 2.0, (comp.HalfVPos + comp.HalfVNeg) / 2.0);
                    // Sketches are moved with the plane only when it is not linked and the move is
                    // longer than 0.0001, so confirming the same coordinates shifts nothing.
                    if (!IsPlaneLinked(_selectedPlaneMesh) && delta.Length > 0.0001) ApplySketchTranslationForPlane(_selectedPlaneMesh, delta);
                    // The log entry is written before the tree is refreshed.
                    RegistrarAcao("Plano", name + " movido"); PopulateDesignTree();
                }},
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Rotacionar Plano", Shortcut = "PR", Category = "Planos", ExecuteAction = () => {
                    // Same selection guard as the move command.
                    if (_selectedPlaneMesh == null) { MessageBox.Show("Selecione um plano no TreeView antes de rotacionar."); return; }
                    // Missing component record ends the command without a message.
                    if (!_planeComponents.TryGetValue(_selectedPlaneMesh, out var comp)) return;
                    int idx = _planeMeshes.IndexOf(_selectedPlaneMesh);
                    string name = GetPlaneDisplayName(idx);
                    // The rotation dialog, rebuild and logging are handled by
                    // RotacionarPlanoViaDialog, which receives the component and the display name.
                    RotacionarPlanoViaDialog(_selectedPlaneMesh, comp, name);
                }},
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Editar Tamanho", Shortcut = "PT", Category = "Planos", ExecuteAction = () => {
                    // Without a selected plane the size cannot be edited.
                    if (_selectedPlaneMesh == null) { MessageBox.Show("Selecione um plano no TreeView antes de editar tamanho."); return; }
                    // A plane with no component record returns silently.
                    if (!_planeComponents.TryGetValue(_selectedPlaneMesh, out var comp)) return;
                    int idx = _planeMeshes.IndexOf(_selectedPlaneMesh);
                    string name = GetPlaneDisplayName(idx);
                    // The dialog gets full sizes, each the sum of an axis's two half-extents, e.g.
                    // 30 + 10 = 40 for U.
                    var sizeWindow = new EditPlaneSizeWindow(comp.HalfUPos + comp.HalfUNeg, comp.HalfVPos + comp.HalfVNeg);
                    sizeWindow.Owner = this;
                    // A cancelled dialog leaves all half-extents unchanged.
                    if (sizeWindow.ShowDialog() != true || !sizeWindow.Confirmed) return;
                    double newU = sizeWindow.TamanhoU;
                    double newV = sizeWindow.TamanhoV;
                    // Each new full size is halved, e.g. a U of 40 gives 20.
                    double halfU = newU / 2.0, halfV = newV / 2.0;
                    // The same half is written to both sides, so the plane becomes symmetric about
                    // its origin and any earlier uneven split such as 30/10 is lost.
                    comp.HalfUPos = halfU; comp.HalfUNeg = halfU;
                    comp.HalfVPos = halfV; comp.HalfVNeg = halfV;
                    // The mesh is rebuilt with the same halves just stored in the component.
                    RebuildSpecificPlaneFromExtents(_selectedPlaneMesh, halfU, halfV);
                    // The change is logged and the tree refreshed so the new size shows.
                    RegistrarAcao("Plano", name + " tamanho alterado"); PopulateDesignTree();
                }},
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Editar Inclinacao", Shortcut = "PI", Category = "Planos", ExecuteAction = () => {
                    // Same selection guard as the other plane commands.
                    if (_selectedPlaneMesh == null) { MessageBox.Show("Selecione um plano no TreeView antes de editar inclinacao."); return; }
                    // Missing component record returns silently.
                    if (!_planeComponents.TryGetValue(_selectedPlaneMesh, out var comp)) return;
                    int idx = _planeMeshes.IndexOf(_selectedPlaneMesh);
                    string name = GetPlaneDisplayName(idx);
                    // The tilt dialog and rebuild are handled by InclinarPlanoViaDialog with the
                    // component and display name.
                    InclinarPlanoViaDialog(_selectedPlaneMesh, comp, name);
                }},
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Ocultar/Mostrar Plano", Shortcut = "PO", Category = "Planos", ExecuteAction = () => {
                    // A plane must be selected before its visibility can be toggled.
                    if (_selectedPlaneMesh == null) { MessageBox.Show("Selecione um plano no TreeView antes de ocultar/mostrar."); return; }
                    // A plane with no component record returns silently.
                    if (!_planeComponents.TryGetValue(_selectedPlaneMesh, out var comp)) return;
                    int idx = _planeMeshes.IndexOf(_selectedPlaneMesh);
                    string name = GetPlaneDisplayName(idx);
                    // With no plane root visual the toggle is skipped after the name is computed,
                    // and nothing is logged.
                    if (_planeVisualRoot == null) return;
                    // A visible plane has its parts removed from the viewport while its component
                    // record stays, which lets the other branch rebuild it from the averaged
                    // half-extents.
                    if (IsPlaneVisible(_selectedPlaneMesh)) { RemoverPlanoComponentesDoViewport(_selectedPlaneMesh, comp); RegistrarAcao("Plano", name + " oculto"); }
                    else { RebuildSpecificPlaneFromExtents(_selectedPlaneMesh, (comp.HalfUPos + comp.HalfUNeg) / 2.0, (comp.HalfVPos + comp.HalfVNeg) / 2.0); RegistrarAcao("Plano", name + " visivel"); }
                    // Refreshes the tree after either branch.
                    PopulateDesignTree();
                }},
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Limpar Plano", Shortcut = null, Category = "Planos", ExecuteAction = () => { MenuLimparPlanoSelecionado_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Novo Esboco", Shortcut = "ES", Category = "Esbocos", ExecuteAction = () => { MenuNovoEsboco_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Converter Entidades", Shortcut = "EC", Category = "Esbocos", ExecuteAction = () => { MenuGeometriaLinhaArestaStl_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Ativar Esboco", Shortcut = "EA", Category = "Esbocos", ExecuteAction = () => {
                    // With no sketches there is nothing to activate.
                    if (_sketches.Count == 0) { MessageBox.Show("Nenhum esboco disponivel."); return; }
                    // If a sketch is already active the command only logs that fact, so it never
                    // switches from one sketch to another.
                    if (_activeSketch != null) { RegistrarAcao("Esboco", (_activeSketch.Name ?? "Esboco") + " ja esta ativo"); return; }
                    // The last sketch in the list is chosen, e.g. with three sketches index 2.
                    _activeSketch = _sketches[_sketches.Count - 1];
                    // A null sketch name is shown as "Esboco" in the log.
                    RegistrarAcao("Esboco", (_activeSketch.Name ?? "Esboco") + " ativo"); PopulateDesignTree();
                }},
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Renomear Esboco", Shortcut = "ER", Category = "Esbocos", ExecuteAction = () => {
                    // Renaming acts only on the active sketch.
                    if (_activeSketch == null) { MessageBox.Show("Nenhum esboco ativo para renomear."); return; }
                    // The prompt is prefilled with the current name, or "Esboco" when the name is
                    // null.
                    string newName = PedirTextoAoUsuario("Renomear Esboco", "Novo nome:", _activeSketch.Name ?? "Esboco");
                    // A null reply is treated as cancel and leaves the name unchanged.
                    if (newName != null) { _activeSketch.Name = newName; RegistrarAcao("Esboco", "Esboco renomeado para: " + newName); PopulateDesignTree(); }
                }},
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Vincular Esboco", Shortcut = "EV", Category = "Esbocos", ExecuteAction = () => { if (_activeSketch == null) { MessageBox.Show("Nenhum esboco ativo para vincular."); return; } VincularEsbocoAPlano(_activeSketch); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Desvincular Esboco", Shortcut = "ED", Category = "Esbocos", ExecuteAction = () => { if (_activeSketch == null) { MessageBox.Show("Nenhum esboco ativo para desvincular."); return; } DesvincularEsbocoDePlano(_activeSketch); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Aparar Entidades", Shortcut = "APD", Category = "Geometrias", ExecuteAction = () => { MenuApararEntidades_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Circunferencia", Shortcut = "CC", Category = "Geometrias", ExecuteAction = () => { MenuGeometriaCircunferencia_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Linha", Shortcut = "LI", Category = "Geometrias", ExecuteAction = () => { MenuGeometriaLinhaLivre_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Ponto", Shortcut = "POI", Category = "Geometrias", ExecuteAction = () => { MenuGeometriaPontoLivre_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Linha por STL", Shortcut = "LP", Category = "Geometrias", ExecuteAction = () => { MenuGeometriaLinhaArestaStl_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Circunferencia por STL", Shortcut = "CP", Category = "Geometrias", ExecuteAction = () => { MenuConverterCircunferencia_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Drag Linha", Shortcut = "DR", Category = "Geometrias", ExecuteAction = () => { MessageBox.Show("Drag de linha e ativado por interacao direta no viewport.\nSelecione uma linha e arraste seus pontos."); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Desbloquear Geometria", Shortcut = "BD", Category = "Geometrias", ExecuteAction = () => { MenuDesbloquearGeometria_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Padrao Circular", Shortcut = "PC", Category = "Geometrias", ExecuteAction = () => { MenuPadraoCircular_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Offset Linha", Shortcut = "OF", Category = "Geometrias", ExecuteAction = () => { MenuOffsetLinha_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Medir Distancia", Shortcut = "MD", Category = "Medicao", ExecuteAction = () => { MenuMedirDistancias_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Limpar Medicoes", Shortcut = "MC", Category = "Medicao", ExecuteAction = () => { MenuLimparMedicoes_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Medir Inteligente", Shortcut = "MI", Category = "Medicao", ExecuteAction = () => { MenuMedirInteligente_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Limpar Anotacoes Inteligentes", Shortcut = "MCI", Category = "Medicao", ExecuteAction = () => { MenuLimparAnotacoesInteligentes_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Novo Sensor", Shortcut = "SN", Category = "Sensores", ExecuteAction = () => { MenuNovoSensor_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Selecionar Sensor", Shortcut = "SS", Category = "Sensores", ExecuteAction = () => {
                    // With no sensor markers there is nothing to select.
                    if (_sensorMarkers.Count == 0) { MessageBox.Show("Nenhum sensor disponivel."); return; }
                    // An existing selection is kept and only logged, so this command never moves
                    // to another sensor.
                    if (_selectedSensor != null) { RegistrarAcao("Sensor", "Sensor ja selecionado"); return; }
                    // Selects the first marker in the list, then refreshes the tree.
                    SelecionarSensor(_sensorMarkers[0]); PopulateDesignTree();
                }},
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Mover Sensor", Shortcut = "SM", Category = "Sensores", ExecuteAction = () => {
                    // The editor is opened only when a sensor is selected.
                    if (_selectedSensor == null) { MessageBox.Show("Selecione um sensor antes de mover."); return; }
                    // AbrirEditorSensor takes no argument and is reached here only when a sensor
                    // is selected.
                    AbrirEditorSensor();
                }},
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Remover Sensor", Shortcut = "SR", Category = "Sensores", ExecuteAction = () => {
                    // Removal needs a selected sensor.
                    if (_selectedSensor == null) { MessageBox.Show("Selecione um sensor antes de remover."); return; }
                    // The tree is refreshed after removal so the sensor disappears from it.
                    RemoverSensor(_selectedSensor); PopulateDesignTree();
                }},
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Desfazer", Shortcut = "DF", Category = "Sistema", ExecuteAction = () => { ExecutarDesfazer(); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Selecionar", Shortcut = "SL", Category = "Sistema", ExecuteAction = () => { MessageBox.Show("Use o TreeView ou o viewport para selecionar elementos."); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Deselecionar", Shortcut = "DS", Category = "Sistema", ExecuteAction = () => {
                    // Active modes are turned off before the selections are cleared.
                    DesativarTodosModosAtivos();
                    // Plane and STL selections are simply dropped.
                    _selectedPlaneMesh = null; _selectedStlEntry = null;
                    // The sensor's material is reset while the reference still exists, since
                    // afterwards this code no longer reaches that sphere.
                    if (_selectedSensor != null) { _selectedSensor.Material = Materials.Red; _selectedSensor = null; }
                    // One log entry covers all cleared selections.
                    RegistrarAcao("Sistema", "Selecoes limpas"); PopulateDesignTree();
                }},
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Navegar Arvore", Shortcut = "TR", Category = "Sistema", ExecuteAction = () => { if (treeDesign != null) { treeDesign.Focus(); RegistrarAcao("Sistema", "Foco transferido para DesignTree"); } } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Selecionar Item", Shortcut = "TVS", Category = "Sistema", ExecuteAction = () => { MessageBox.Show("Selecione um item diretamente no TreeView."); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Gerenciamento de Estado", Shortcut = "GM", Category = "Sistema", ExecuteAction = () => { DesativarTodosModosAtivos(); RegistrarAcao("Sistema", "Todos os modos desativados"); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Reset de Modos", Shortcut = "ESX", Category = "Sistema", ExecuteAction = () => { DesativarTodosModosAtivos(); RegistrarAcao("Sistema", "Reset de modos executado"); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Serializar", Shortcut = "SRL", Category = "Sistema", ExecuteAction = () => { MenuSalvarProjeto_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Carregar Dados", Shortcut = "CRL", Category = "Sistema", ExecuteAction = () => { MenuAbrirProjeto_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Remover STL", Shortcut = "STR", Category = "STL", ExecuteAction = () => {
                    // An STL must be selected before it can be removed.
                    if (_selectedStlEntry == null) { MessageBox.Show("Selecione um STL no TreeView antes de remover."); return; }
                    // After removal the tree is rebuilt.
                    RemoverStl(_selectedStlEntry); PopulateDesignTree();
                }},
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Ocultar/Mostrar STL", Shortcut = "STV", Category = "STL", ExecuteAction = () => {
                    // An STL must be selected before its visibility can be toggled.
                    if (_selectedStlEntry == null) { MessageBox.Show("Selecione um STL no TreeView antes de ocultar/mostrar."); return; }
                    // After the toggle the tree is rebuilt.
                    AlternarVisibilidadeStl(_selectedStlEntry); PopulateDesignTree();
                }},
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Vincular STL-Plano", Shortcut = "VL", Category = "Vinculos", ExecuteAction = () => { MenuVincularPlano_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Vincular Esboco-Plano", Shortcut = "VE", Category = "Vinculos", ExecuteAction = () => { if (_activeSketch == null) { MessageBox.Show("Nenhum esboco ativo para vincular."); return; } VincularEsbocoAPlano(_activeSketch); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Desvincular", Shortcut = "VD", Category = "Vinculos", ExecuteAction = () => { MenuDesvincularPlano_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Bloquear Geometria", Shortcut = "BG", Category = "Outros", ExecuteAction = () => { MenuBloquearGeometria_Click(null, null); } },
                new QuickAccessWindow.QuickAccessCommand { DisplayName = "Carregar STL", Shortcut = "STL", Category = "Outros", ExecuteAction = () => { MenuAbrirSTL_Click(null, null); } }
            };
        }

        /// <summary>
        /// Recounts from _sensorMarkers on every call, stores the value in _totalSensoresProjeto
        /// and returns it, e.g. three markers give 3.
        /// </summary>
        private int CalcularTotalSensoresProjeto()
        {
            _totalSensoresProjeto = _sensorMarkers.Count;
            return _totalSensoresProjeto;
        }
    }
}

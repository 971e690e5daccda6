/*
 * Manages the sensor spheres and loaded STL models in the 3D viewport. Sensors live in
 * _sensorMarkers, and parallel dictionaries keyed by the sphere hold each sensor's name, id, STL
 * link (a position in _stlModels) and linked plane. Context menus and dialogs edit these links,
 * and most edits then log through RegistrarAcao and rebuild the tree with PopulateDesignTree.
 * Creating, removing and loading push undo actions through PushUndo. STL and plane pickers get
 * highlight callbacks while they are open, and every highlight is cleared as soon as the dialog
 * closes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Media3D;

namespace _ELLENO
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Removes every sensor sphere from the viewport, then empties all five sensor collections
        /// and clears the selection, so no dictionary keeps an entry for a sphere that is no longer
        /// shown. No undo is pushed and no database call is made.
        /// </summary>
        void LimparTodosSensores()
        {
            // The Contains check lets a marker that is already out of the viewport be skipped
            // without error.
            foreach (HelixToolkit.Wpf.SphereVisual3D sensor in _sensorMarkers)
            {
                if (viewport.Children.Contains(sensor)) viewport.Children.Remove(sensor);
            }
            _sensorMarkers.Clear();
            _sensorNames.Clear();
            _sensorIds.Clear();
            _sensorLinkedStl.Clear();
            _sensorLinkedPlane.Clear();
            _selectedSensor = null;
        }

        /// <summary>
        /// Removes one sensor from the scene, from the database and from every sensor collection,
        /// and pushes an undo action that rebuilds its in-memory state.
        /// </summary>
        void RemoverSensor(HelixToolkit.Wpf.SphereVisual3D sensor)
        {
            if (viewport.Children.Contains(sensor))
                viewport.Children.Remove(sensor);

            // The display name is read while the sensor still has its dictionary entries, so the
            // log and undo label use its current name.
            string desc = GetSensorDisplayName(sensor);

            // Capturar estado completo para desfazer
            System.Windows.Media.Media3D.Point3D savedCenter = sensor.Center;
            // Center, radius and material are read from the sphere itself, so the undo puts the
            // same geometry back even if the object is changed later.
            double savedRadius = sensor.Radius;
            System.Windows.Media.Media3D.Material savedMaterial = sensor.Material;
            string savedName = null;
            _sensorNames.TryGetValue(sensor, out savedName);
            string savedId = null;
            _sensorIds.TryGetValue(sensor, out savedId);
            // -1 marks "no STL link", because TryGetValue leaves an int at 0, which would
            // otherwise look like a link to the first STL.
            int savedStlIdx = -1;
            if (!_sensorLinkedStl.TryGetValue(sensor, out savedStlIdx)) savedStlIdx = -1;
            System.Windows.Media.Media3D.ModelVisual3D savedPlane = null;
            _sensorLinkedPlane.TryGetValue(sensor, out savedPlane);

            // Excluir registro do banco de dados (permanente, não cria outro registro)
            ExcluirSensorDoBancoDeDados(savedId);

            // Remover das coleções
            _sensorMarkers.Remove(sensor);
            // Each dictionary is cleared for this key so no stale link, name or id outlives the
            // sphere.
            _sensorNames.Remove(sensor);
            _sensorIds.Remove(sensor);
            _sensorLinkedStl.Remove(sensor);
            _sensorLinkedPlane.Remove(sensor);
            // Clears the selection only when it pointed at this sensor; another selected sensor
            // stays selected.
            if (_selectedSensor == sensor) _selectedSensor = null;

            RegistrarAcao("Sensor", desc + " removido");

            HelixToolkit.Wpf.SphereVisual3D sensorRef = sensor;
            // The undo closure captures the saved values. It re-adds the same sphere object and
            // restores only the map entries that existed at removal time, so a sensor that had no
            // plane link gets none back.
            PushUndo("Remover " + desc, () =>
            {
                sensorRef.Center = savedCenter;
                sensorRef.Radius = savedRadius;
                sensorRef.Material = savedMaterial;
                viewport.Children.Add(sensorRef);
                _sensorMarkers.Add(sensorRef);
                if (savedId != null) _sensorIds[sensorRef] = savedId;
                if (savedName != null) _sensorNames[sensorRef] = savedName;
                if (savedStlIdx >= 0) _sensorLinkedStl[sensorRef] = savedStlIdx;
                if (savedPlane != null) _sensorLinkedPlane[sensorRef] = savedPlane;
                PopulateDesignTree();
            });
        }

        /// <summary>
        /// Builds and opens the right-click menu for one sensor at the mouse position over the
        /// viewport. Every item's handler closes over this sensor and the name read when the menu
        /// opened.
        /// </summary>
        void MostrarContextMenuSensor(HelixToolkit.Wpf.SphereVisual3D sensor)
        {
            if (sensor == null) return;

            // Read once here, so rename and diameter dialogs show the name as it was when the menu
            // opened, even after another edit.
            string displayName = GetSensorDisplayName(sensor);
            System.Windows.Controls.ContextMenu cm = new System.Windows.Controls.ContextMenu();

            // ── Renomear Sensor ──
            System.Windows.Controls.MenuItem miRenameSensor = new System.Windows.Controls.MenuItem();
            miRenameSensor.Header = "Renomear Sensor...";
            miRenameSensor.Icon = CriarIconeMenuSensor(FluentIcons.Common.Symbol.Rename);
            miRenameSensor.Click += delegate
            {
                string newSensorName = PedirTextoAoUsuario(
                    "Renomear Sensor",
                    "Novo nome:",
                    displayName);

                // A null result counts as cancel. Any other result, including an empty string,
                // becomes the new name.
                if (newSensorName != null)
                {
                    _sensorNames[sensor] = newSensorName;
                    RegistrarAcao("Sensor", "Sensor renomeado para: " + newSensorName);
                    PopulateDesignTree();
                }
            };
            cm.Items.Add(miRenameSensor);

            // ── Editar Coordenadas ──
            System.Windows.Controls.MenuItem miCoords = new System.Windows.Controls.MenuItem();
            miCoords.Header = "Editar Coordenadas...";
            miCoords.Icon = CriarIconeMenuSensor(FluentIcons.Common.Symbol.CursorClick);
            miCoords.Click += delegate
            {
                // Coordinate editing works on _selectedSensor, so this menu's sensor is made the
                // selection first.
                _selectedSensor = sensor;
                AbrirEditorSensor();
            };
            cm.Items.Add(miCoords);

            // ── Editar Diametro ──
            System.Windows.Controls.MenuItem miDiameter = new System.Windows.Controls.MenuItem();
            miDiameter.Header = "Editar Diametro...";
            miDiameter.Icon = CriarIconeMenuSensor(FluentIcons.Common.Symbol.CircleInlineText);
            miDiameter.Click += delegate
            {
                EditarDiametroSensor(sensor, displayName);
            };
            cm.Items.Add(miDiameter);

            cm.Items.Add(new System.Windows.Controls.Separator());

            // ── Vínculo com STL / Plano ──
            AdicionarMenuVinculoSensor(cm, sensor, displayName);

            cm.Items.Add(new System.Windows.Controls.Separator());

            // ── Cadastrar Novo Dispositivo ──
            System.Windows.Controls.MenuItem miCadastrarDispositivo = new System.Windows.Controls.MenuItem();
            miCadastrarDispositivo.Header = "Cadastrar Novo Dispositivo...";
            miCadastrarDispositivo.Icon = CriarIconeMenuSensor(FluentIcons.Common.Symbol.PlugConnected);
            miCadastrarDispositivo.Click += delegate
            {
                string idEmpresaProjeto = _projectFileId ?? "";
                string idSTLAtribuido = "";
                int stlIdx;
                // The STL link is an index into _stlModels, so it is range-checked before use. A
                // stale index just leaves the STL id empty.
                if (_sensorLinkedStl.TryGetValue(sensor, out stlIdx) && stlIdx >= 0 && stlIdx < _stlModels.Count)
                    idSTLAtribuido = _stlModels[stlIdx].ModelId ?? "";
                // With no usable link, a single loaded STL is used by default. With two or more
                // STLs and no link, the id stays empty.
                if (string.IsNullOrEmpty(idSTLAtribuido) && _stlModels.Count == 1)
                    idSTLAtribuido = _stlModels[0].ModelId ?? "";
                string idSensor = "";
                string sensorId;
                if (_sensorIds.TryGetValue(sensor, out sensorId))
                    idSensor = sensorId ?? "";
                string nomeSensor = GetSensorDisplayName(sensor);
                string distanciaSensorPlano = ObterDistanciaSensorPlanoComoTexto(sensor);
                AbrirCadastroDispositivo(idEmpresaProjeto, idSTLAtribuido, idSensor, nomeSensor, distanciaSensorPlano);
            };
            cm.Items.Add(miCadastrarDispositivo);

            // ── Resultados (Simulação & 3D) ──
            System.Windows.Controls.MenuItem miResultadosSensor = new System.Windows.Controls.MenuItem();
            miResultadosSensor.Header = "Resultados";
            miResultadosSensor.Icon = CriarIconeMenuSensor(FluentIcons.Common.Symbol.DataHistogram);
            miResultadosSensor.Click += delegate
            {
                AbrirResultadosSensor();
            };
            cm.Items.Add(miResultadosSensor);

            cm.Items.Add(new System.Windows.Controls.Separator());

            // ── Excluir Sensor ──
            System.Windows.Controls.MenuItem miDelete = new System.Windows.Controls.MenuItem();
            miDelete.Header = "Excluir Sensor";
            miDelete.Icon = CriarIconeMenuSensor(FluentIcons.Common.Symbol.Delete);
            miDelete.Click += delegate
            {
                RemoverSensor(sensor);
                PopulateDesignTree();
            };
            cm.Items.Add(miDelete);

            cm.PlacementTarget = viewport;
            cm.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            cm.IsOpen = true;
        }

        /// <summary>
        /// Makes a 14-point regular Fluent icon for a menu item. Each call returns a new instance,
        /// because one WPF element cannot be the Icon of several menu items.
        /// </summary>
        FluentIcons.Wpf.SymbolIcon CriarIconeMenuSensor(FluentIcons.Common.Symbol simbolo)
        {
            FluentIcons.Wpf.SymbolIcon icon = new FluentIcons.Wpf.SymbolIcon();
            icon.Symbol = simbolo;
            icon.IconVariant = FluentIcons.Common.IconVariant.Regular;
            icon.FontSize = 14;
            return icon;
        }

        /// <summary>
        /// Shows the sensor size as a diameter, parses the user's reply and stores half of it as
        /// the sphere radius. No undo is pushed.
        /// </summary>
        void EditarDiametroSensor(HelixToolkit.Wpf.SphereVisual3D sensor, string displayName)
        {
            double currentDiameter = sensor.Radius * 2;
            string input = PedirTextoAoUsuario(
                "Editar Diametro do Sensor",
                string.Format("Diametro atual: {0:0.######}", currentDiameter),
                currentDiameter.ToString("0.######"));

            // A null input means the dialog was cancelled, and nothing changes.
            if (input == null) return;

            double newDiameter;
            // Commas become dots before the invariant-culture parse, so "2,5" reads as 2.5 and
            // sets the radius to 1.25. A reply such as "1,000" becomes "1.000" and so reads as 1.
            // Zero, negative or unparsable values show the error and leave the radius as it was.
            if (double.TryParse(input.Replace(',', '.'), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out newDiameter) && newDiameter > 0)
            {
                sensor.Radius = newDiameter / 2;
                RegistrarAcao("Sensor", displayName + " diametro alterado para: " + newDiameter.ToString("0.######"));
                PopulateDesignTree();
            }
            else
            {
                MessageBox.Show("Valor invalido. Informe um numero positivo.");
            }
        }

        /// <summary>
        /// Adds the STL link items to a sensor menu: an unlink item only when the sensor has an
        /// in-range link, and always a link item.
        /// </summary>
        void AdicionarMenuVinculoSensor(System.Windows.Controls.ContextMenu cm,
            HelixToolkit.Wpf.SphereVisual3D sensor, string displayName)
        {
            // ── Desvincular do STL ──
            int stlIdx;
            if (_sensorLinkedStl.TryGetValue(sensor, out stlIdx) && stlIdx >= 0 && stlIdx < _stlModels.Count)
            {
                System.Windows.Controls.MenuItem miUnlinkStl = new System.Windows.Controls.MenuItem();
                miUnlinkStl.Header = "Desvincular Sensor";
                miUnlinkStl.Icon = CriarIconeMenuSensor(FluentIcons.Common.Symbol.LinkDismiss);
                miUnlinkStl.Click += delegate
                {
                    _sensorLinkedStl.Remove(sensor);
                    RegistrarAcao("Sensor", displayName + " desvinculado do STL");
                    PopulateDesignTree();
                };
                cm.Items.Add(miUnlinkStl);
            }

            // ── Vincular STL ──
            System.Windows.Controls.MenuItem miLinkStl = new System.Windows.Controls.MenuItem();
            miLinkStl.Header = "Vincular Sensor ao STL...";
            miLinkStl.Icon = CriarIconeMenuSensor(FluentIcons.Common.Symbol.Link);
            miLinkStl.Click += delegate
            {
                // With no STLs there is nothing to link to, so the handler stops with a message.
                if (_stlModels.Count == 0)
                {
                    MessageBox.Show("Nenhum STL carregado.");
                    return;
                }
                // With exactly one STL, the link goes straight to index 0 and no picker opens.
                if (_stlModels.Count == 1)
                {
                    _sensorLinkedStl[sensor] = 0;
                    string stlName = _stlModels[0].Name ?? System.IO.Path.GetFileName(_stlModels[0].FilePath);
                    RegistrarAcao("Sensor", displayName + " vinculado ao STL: " + stlName);
                    PopulateDesignTree();
                }
                else
                {
                    // Each STL is listed under its Name, or its file name when Name is null. List
                    // order matches _stlModels, so a picked position is also the link index.
                    List<string> stlNames = _stlModels.Select(s => s.Name ?? System.IO.Path.GetFileName(s.FilePath)).ToList();
                    List<int> preSelected = new List<int>();
                    int currentStlIdx;
                    if (_sensorLinkedStl.TryGetValue(sensor, out currentStlIdx) && currentStlIdx >= 0 && currentStlIdx < _stlModels.Count)
                        preSelected.Add(currentStlIdx);
                    // OnStlSelectionHighlightChanged lets the dialog tint STLs blue while the user
                    // picks.
                    SelectStlsForLinkWindow dlg = new SelectStlsForLinkWindow(stlNames, preSelected, OnStlSelectionHighlightChanged);
                    dlg.Owner = this;
                    bool? confirmed = dlg.ShowDialog();
                    // Runs whatever the dialog result is, so no STL stays blue after it closes.
                    LimparTodosStlHighlights();
                    if (confirmed == true && dlg.Confirmed && dlg.SelectedIndices.Count > 0)
                    {
                        // Link to only the first selected STL (one per sensor)
                        int selectedStlIdx = dlg.SelectedIndices[0];
                        _sensorLinkedStl[sensor] = selectedStlIdx;
                        string stlName = _stlModels[selectedStlIdx].Name ?? System.IO.Path.GetFileName(_stlModels[selectedStlIdx].FilePath);
                        RegistrarAcao("Sensor", displayName + " vinculado ao STL: " + stlName);
                        PopulateDesignTree();
                    }
                }
            };
            cm.Items.Add(miLinkStl);
        }

        /// <summary>
        /// Builds the menu for moving the selected sensor. Move, coordinate and reset items appear
        /// only once a plane is defined, and the device and results items always appear.
        /// </summary>
        void MostrarMenuMoverSensor(System.Windows.Point mousePos)
        {
            if (_selectedSensor == null) return;

            System.Windows.Controls.ContextMenu cm = new System.Windows.Controls.ContextMenu();

            // Opção: Cadastrar Novo Dispositivo
            System.Windows.Controls.MenuItem miCadastrarDispositivo = new System.Windows.Controls.MenuItem();
            miCadastrarDispositivo.Header = "Cadastrar Novo Dispositivo...";
            // This handler reads _selectedSensor when it is clicked, not when the menu was built,
            // so it uses whatever sensor is selected at that moment and checks it for null each
            // time.
            miCadastrarDispositivo.Click += delegate
            {
                // Obter dados necessários
                string idEmpresaProjeto = _projectFileId ?? "";
                string idSTLAtribuido = "";
                // The same STL id rule as the sensor context menu: an in-range link wins,
                // otherwise a lone STL is used.
                if (_selectedSensor != null && _sensorLinkedStl.TryGetValue(_selectedSensor, out int stlIdx))
                {
                    if (stlIdx >= 0 && stlIdx < _stlModels.Count)
                        idSTLAtribuido = _stlModels[stlIdx].ModelId ?? "";
                }
                // Se não tem vinculação específica, usar o primeiro STL
                if (string.IsNullOrEmpty(idSTLAtribuido) && _stlModels.Count == 1)
                    idSTLAtribuido = _stlModels[0].ModelId ?? "";

                string idSensor = "";
                if (_selectedSensor != null && _sensorIds.TryGetValue(_selectedSensor, out string sensorId))
                    idSensor = sensorId ?? "";
                string nomeSensor = _selectedSensor != null ? GetSensorDisplayName(_selectedSensor) : "";
                string distanciaSensorPlano = _selectedSensor != null ? ObterDistanciaSensorPlanoComoTexto(_selectedSensor) : "";
                AbrirCadastroDispositivo(idEmpresaProjeto, idSTLAtribuido, idSensor, nomeSensor, distanciaSensorPlano);
            };

            // Steps run along the plane's in-plane axes _planeU and _planeV. The minus items pass
            // each vector scaled by -1, so +X and -X move by the same amount in opposite
            // directions.
            if (_planeDefined)
            {
                cm.Items.Add(CriarMenuItemMover("Mover +X (u)", _planeU));
                cm.Items.Add(CriarMenuItemMover("Mover -X (u)", (_planeU * -1)));
                cm.Items.Add(new System.Windows.Controls.Separator());
                cm.Items.Add(CriarMenuItemMover("Mover +Y (v)", _planeV));
                cm.Items.Add(CriarMenuItemMover("Mover -Y (v)", (_planeV * -1)));
                cm.Items.Add(new System.Windows.Controls.Separator());

                // Opção: Editar Coordenadas
                System.Windows.Controls.MenuItem miCoords = new System.Windows.Controls.MenuItem();
                miCoords.Header = "Editar Coordenadas...";
                miCoords.Click += delegate
                {
                    AbrirEditorSensor();
                };
                cm.Items.Add(miCoords);

                // Opção: Reset
                System.Windows.Controls.MenuItem miReset = new System.Windows.Controls.MenuItem();
                miReset.Header = "Reset (Origem do plano)";
                miReset.Click += delegate
                {
                    ResetSensor();
                };
                cm.Items.Add(miReset);

                cm.Items.Add(new System.Windows.Controls.Separator());
            }

            // Opção: Cadastrar Novo Dispositivo
            cm.Items.Add(miCadastrarDispositivo);

            // Opção: Resultados (Simulação & 3D)
            System.Windows.Controls.MenuItem miResultadosSensor = new System.Windows.Controls.MenuItem();
            miResultadosSensor.Header = "Resultados";
            miResultadosSensor.Click += delegate
            {
                AbrirResultadosSensor();
            };
            cm.Items.Add(miResultadosSensor);

            cm.PlacementTarget = viewport;
            cm.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            cm.IsOpen = true;
        }

        /// <summary>
        /// Makes a menu item that calls MoverSensor with the given direction. Vector3D is a struct,
        /// so each item keeps its own copy of the vector.
        /// </summary>
        System.Windows.Controls.MenuItem CriarMenuItemMover(string header, System.Windows.Media.Media3D.Vector3D direcao)
        {
            System.Windows.Controls.MenuItem mi = new System.Windows.Controls.MenuItem();
            mi.Header = header;
            mi.Click += delegate { MoverSensor(direcao); };
            return mi;
        }

        /// <summary>
        /// Opens the plane link menu for a sensor, anchored at the mouse over the design tree
        /// rather than the viewport.
        /// </summary>
        void MostrarContextMenuVinculoSensor(HelixToolkit.Wpf.SphereVisual3D sensor)
        {
            if (sensor == null) return;

            string sensorNome = GetSensorDisplayName(sensor);
            string planoVinculado = ObterNomePlanoVinculadoAoSensor(sensor);

            ContextMenu cm = new ContextMenu();

            // Opção: Alterar Plano Vinculado
            MenuItem miAlterarPlano = new MenuItem();
            miAlterarPlano.Header = "Alterar Plano Vinculado...";
            miAlterarPlano.Click += delegate
            {
                AlterarPlanoVinculadoAoSensor(sensor);
            };
            cm.Items.Add(miAlterarPlano);

            cm.Items.Add(new Separator());

            // Opção: Desvincular do Plano
            MenuItem miDesvincular = new MenuItem();
            miDesvincular.Header = "Desvincular Sensor";
            miDesvincular.Click += delegate { DesvincularSensorDePlano(sensor); };
            cm.Items.Add(miDesvincular);

            cm.PlacementTarget = treeDesign;
            cm.Placement = PlacementMode.MousePoint;
            cm.IsOpen = true;
        }

        /// <summary>
        /// Returns the display name of the sensor's linked plane. It returns an empty string when
        /// there is no link, or when the linked plane is no longer in _planeMeshes.
        /// </summary>
        string ObterNomePlanoVinculadoAoSensor(HelixToolkit.Wpf.SphereVisual3D sensor)
        {
            ModelVisual3D linkedPlane;
            if (!_sensorLinkedPlane.TryGetValue(sensor, out linkedPlane) || linkedPlane == null)
                return string.Empty;

            // The name depends on the plane's position in _planeMeshes, so a plane object missing
            // from the list has no name.
            int planeIndex = _planeMeshes.IndexOf(linkedPlane);
            if (planeIndex < 0)
                return string.Empty;

            return GetPlaneDisplayName(planeIndex);
        }

        /// <summary>
        /// Lets the user pick a plane for a sensor from every entry in _planeMeshes and stores the
        /// chosen plane object, not its index, as the link.
        /// </summary>
        void AlterarPlanoVinculadoAoSensor(HelixToolkit.Wpf.SphereVisual3D sensor)
        {
            if (sensor == null) return;

            if (_planeMeshes.Count == 0)
            {
                MessageBox.Show("Nenhum plano disponivel para vincular.");
                return;
            }

            string sensorNome = GetSensorDisplayName(sensor);

            // Preparar lista de planos com nomes
            List<string> planoNomes = new List<string>();
            List<int> planosDisponiveis = new List<int>();

            // The available list is just 0..Count-1, so dialog indices map straight onto
            // _planeMeshes positions.
            for (int i = 0; i < _planeMeshes.Count; i++)
            {
                string planeName = GetPlaneDisplayName(i);
                planoNomes.Add(planeName);
                planosDisponiveis.Add(i);
            }

            // Encontrar índice do plano atualmente vinculado
            int currentPlaneIndex = -1;
            ModelVisual3D currentPlane;
            if (_sensorLinkedPlane.TryGetValue(sensor, out currentPlane) && currentPlane != null)
            {
                int planeIndex = _planeMeshes.IndexOf(currentPlane);
                if (planeIndex >= 0)
                    currentPlaneIndex = planeIndex;
            }

            // Abrir diálogo de seleção
            SelectPlaneForLinkWindow dlg = new SelectPlaneForLinkWindow(
                planoNomes,
                planosDisponiveis,
                currentPlaneIndex,
                OnPlaneSelectionHighlightChanged);
            dlg.Owner = this;
            bool? confirmed = dlg.ShowDialog();
            // Clears every plane highlight the dialog may have set, whether or not the user
            // confirmed.
            LimparTodosPlaneHighlights();

            if (confirmed == true && dlg.Confirmed)
            {
                int selectedPlaneIdx = dlg.SelectedPlaneIndex;
                // The picked index is range-checked before it is used on _planeMeshes. An
                // out-of-range pick changes nothing.
                if (selectedPlaneIdx >= 0 && selectedPlaneIdx < _planeMeshes.Count)
                {
                    ModelVisual3D newLinkedPlane = _planeMeshes[selectedPlaneIdx];
                    string planeName = GetPlaneDisplayName(selectedPlaneIdx);

                    // Atualizar vínculo
                    _sensorLinkedPlane[sensor] = newLinkedPlane;

                    RegistrarAcao("Sensor", sensorNome + " vinculado ao " + planeName);
                    PopulateDesignTree();
                }
            }
        }

        /// <summary>
        /// Removes a sensor's plane link and rebuilds the tree. When no link existed, the removal
        /// does nothing but the action is still logged.
        /// </summary>
        void DesvincularSensorDePlano(HelixToolkit.Wpf.SphereVisual3D sensor)
        {
            if (sensor == null) return;

            string sensorNome = GetSensorDisplayName(sensor);

            _sensorLinkedPlane.Remove(sensor);
            RegistrarAcao("Sensor", sensorNome + " desvinculado do plano");
            PopulateDesignTree();
        }

        /// <summary>
        /// Handles a viewport click in new-sensor mode. It returns true only when a sensor was
        /// created at a snapped reference point.
        /// </summary>
        bool TentarCriarSensorEmReferenciaGeometrica(System.Windows.Point pos)
        {
            // A plane must be selected in the tree first, because the new sensor is linked to it.
            // Without one, new-sensor mode is turned off and the click fails.
            if (_selectedPlaneMesh == null)
            {
                _isNewSensorMode = false;
                MessageBox.Show("Selecione um plano no TreeView antes de criar um sensor.");
                return false;
            }

            System.Windows.Media.Media3D.Point3D? snapPos = ProjetarCursorEBuscarSnap(pos);
            // When nothing snaps, it returns false but leaves new-sensor mode on, so the user can
            // click again.
            if (!snapPos.HasValue)
                return false;

            CriarSensorNoPontoDeReferencia(snapPos.Value);
            return true;
        }

        /// <summary>
        /// Turns a screen point into a ray and intersects it with the plane of each visible sketch
        /// that has a linked plane with known components. Each hit point is snapped to the nearest
        /// reference. It returns the snapped point that lies closest to its own raw hit, or null
        /// when the ray cannot be built or nothing snaps.
        /// </summary>
        System.Windows.Media.Media3D.Point3D? ProjetarCursorEBuscarSnap(System.Windows.Point pos)
        {
            Ray3D? nullableRay = Viewport3DHelperLocal.Point2Ray(viewport, pos);
            if (!nullableRay.HasValue) return null;
            Ray3D ray = nullableRay.Value;

            double bestDist = double.MaxValue;
            System.Windows.Media.Media3D.Point3D? bestPoint = null;

            // Projetar o raio no centro de cada sketch/plano visível
            foreach (SketchEntry sketch in _sketches)
            {
                // Hidden sketches, sketches with no plane, and planes without an origin and normal
                // in _planeComponents are all skipped.
                if (!sketch.IsVisible || sketch.LinkedPlane == null) continue;
                PlaneComponents comps;
                if (!_planeComponents.TryGetValue(sketch.LinkedPlane, out comps)) continue;

                Plane3D plane = new Plane3D(comps.Origin, comps.Normal);
                System.Windows.Media.Media3D.Point3D? intersection = plane.IntersectRay(ray);
                if (!intersection.HasValue) continue;

                // Ponto de referência temporário = interseção na superfície do plano
                System.Windows.Media.Media3D.Point3D refPt = intersection.Value;
                System.Windows.Media.Media3D.Point3D? snapped = SnapToNearestReference(refPt);
                if (!snapped.HasValue) continue;

                // The distance is measured from the hit on this plane. If one plane snaps 0.3 from
                // its hit and another snaps 1.2 away, the 0.3 point is kept.
                double d = (snapped.Value - refPt).Length;
                if (d < bestDist)
                {
                    bestDist = d;
                    bestPoint = snapped.Value;
                }
            }
            return bestPoint;
        }

        /// <summary>
        /// Creates a red sensor sphere at the snapped point, registers it in the collections and
        /// links, pushes its undo, and ends new-sensor mode.
        /// </summary>
        void CriarSensorNoPontoDeReferencia(System.Windows.Media.Media3D.Point3D posicaoSnap)
        {
            HelixToolkit.Wpf.SphereVisual3D newSensor = new HelixToolkit.Wpf.SphereVisual3D();
            newSensor.Center = posicaoSnap;
            // The radius comes from CalcRadius scaled by 0.8. If CalcRadius returns 5, the sensor
            // radius is 4 and its diameter is 8.
            newSensor.Radius = CalcRadius() * 0.8;
            newSensor.Material = HelixToolkit.Wpf.Materials.Red;
            viewport.Children.Add(newSensor);
            _sensorMarkers.Add(newSensor);

            // Each new sensor gets its own id at creation. That id is later passed to the device
            // form and to the database delete.
            _sensorIds[newSensor] = GenerateUniqueId();

            // Propaga o vínculo do plano selecionado no TreeView
            _sensorLinkedPlane[newSensor] = _selectedPlaneMesh;

            // Auto-vincula ao STL se houver apenas 1
            if (_stlModels.Count == 1)
            {
                _sensorLinkedStl[newSensor] = 0;
                // _sensorMarkers.Count already includes the new sphere, so the first sensor is
                // logged as "Sensor 1".
                RegistrarAcao("Sensor", "Sensor " + _sensorMarkers.Count + " vinculado ao STL: " + (_stlModels[0].Name ?? System.IO.Path.GetFileName(_stlModels[0].FilePath)));
            }

            RegistrarAcao("Sensor", "Sensor " + _sensorMarkers.Count + " (referencia geometrica)");

            HelixToolkit.Wpf.SphereVisual3D sensorRef = newSensor;
            // Undoing creation goes through RemoverSensor, so it also runs the database delete for
            // this sensor's id and logs a removal.
            PushUndo("Criar Sensor", () =>
            {
                RemoverSensor(sensorRef);
                PopulateDesignTree();
            });

            // Mode is turned off and the snap indicator cleared only after a successful creation;
            // each sensor takes one click in this mode.
            _isNewSensorMode = false;
            LimparSnapIndicator();
            PopulateDesignTree();
        }

        /// <summary>
        /// Gives the sensor center's perpendicular distance to its linked plane as invariant text
        /// with at most six decimals, for example 2.5 as "2.5" and 1/3 as "0.333333". It returns an
        /// empty string when there is no sensor, no linked plane or no stored plane components.
        /// </summary>
        string ObterDistanciaSensorPlanoComoTexto(HelixToolkit.Wpf.SphereVisual3D sensor)
        {
            if (sensor == null) return "";

            ModelVisual3D planoVinculado = ObterPlanoVinculadoAoSensor(sensor);
            if (planoVinculado == null) return "";

            PlaneComponents components;
            if (!_planeComponents.TryGetValue(planoVinculado, out components)) return "";

            double distancia = CalcularDistanciaPerpendicularAoPlano(sensor.Center, components.Origin, components.Normal);
            return distancia.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Exclui o registro do sensor na tabela DISPOSITIVO do banco de dados permanentemente.
        /// Não deixa nenhum registro (nem no_dispositivo = 0) e não cria outro registro.
        /// </summary>
        /// <param name="idSensor">ID único do sensor a ser excluído</param>
        void ExcluirSensorDoBancoDeDados(string idSensor)
        {
            // Both the sensor id and _projectFileId must be non-empty, or nothing is looked up or
            // deleted.
            if (string.IsNullOrEmpty(idSensor) || string.IsNullOrEmpty(_projectFileId)) return;

            try
            {
                // Encontrar o tipo frmCadastroNovoDispositivo no assembly carregado
                System.Type tipoFormDispositivo = null;
                // Searches every loaded assembly for the form type by name. No direct reference to
                // it is used, so this only works once that assembly is loaded.
                foreach (System.Reflection.Assembly asm in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    tipoFormDispositivo = asm.GetType("SIA.frmCadastroNovoDispositivo");
                    if (tipoFormDispositivo != null) break;
                }

                if (tipoFormDispositivo == null)
                {
                    RegistrarAcao("Sensor", "Formulario de cadastro nao encontrado para exclusao no banco");
                    return;
                }

                // Chamar método estático ExcluirDispositivoPermanentePorSensorId
                System.Reflection.MethodInfo metodo = tipoFormDispositivo.GetMethod(
                    "ExcluirDispositivoPermanentePorSensorId",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);

                if (metodo == null)
                {
                    RegistrarAcao("Sensor", "Metodo de exclusao permanente no banco nao encontrado");
                    return;
                }

                // Obter id_empresaUsuarioLogado via reflexão (mesmo que GlobalVariables.id_empresaUsuarioLogado)
                int idEmpresaLogada = 0;
                System.Type tipoGlobalVariables = null;
                foreach (System.Reflection.Assembly asm in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    tipoGlobalVariables = asm.GetType("gv.GlobalVariables");
                    if (tipoGlobalVariables != null) break;
                }
                if (tipoGlobalVariables != null)
                {
                    System.Reflection.FieldInfo campoEmpresa = tipoGlobalVariables.GetField(
                        "id_empresaUsuarioLogado",
                        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                    if (campoEmpresa != null)
                        idEmpresaLogada = (int)campoEmpresa.GetValue(null);
                }

                if (idEmpresaLogada <= 0) return;

                // Chamar: ExcluirDispositivoPermanentePorSensorId(idDispositivo, idSensor, idEmpresaLogada)
                int resultado = (int)metodo.Invoke(null, new object[] { _projectFileId, idSensor, idEmpresaLogada });

                if (resultado > 0)
                {
                    RegistrarAcao("Sensor", "Registro excluido permanentemente do banco (Id Sensor: " + idSensor + ")");
                }
                else if (resultado == 0)
                {
                    RegistrarAcao("Sensor", "Sensor nao encontrado no banco de dados");
                }
                else
                {
                    RegistrarAcao("Sensor", "Erro ao excluir sensor do banco de dados");
                }
            }
            catch (System.Exception ex)
            {
                RegistrarAcao("Sensor", "Erro ao excluir sensor do banco: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads an STL file as a gray model, adds it to the viewport and _stlModels with a new id,
        /// rebuilds the system planes and the tree, and pushes an undo that removes it.
        /// </summary>
        void CarregarArquivoSTL(string filePath)
        {
            // A missing path or a missing file makes this return without doing anything.
            if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath)) return;

            System.Windows.Media.Media3D.Model3DGroup model = new HelixToolkit.Wpf.StLReader().Read(filePath);

            if (model == null) return;

            AplicarMaterialCinza(model);

            System.Windows.Media.Media3D.ModelVisual3D visual = new System.Windows.Media.Media3D.ModelVisual3D();
            visual.Content = model;
            viewport.Children.Add(visual);

            StlModelEntry entry = new StlModelEntry();
            entry.FilePath = filePath;
            entry.Name = System.IO.Path.GetFileNameWithoutExtension(filePath);
            entry.ModelGroup = model;
            entry.Visual = visual;
            entry.IsVisible = true;
            entry.ModelId = GenerateUniqueId();

            _stlModels.Add(entry);

            // Backwards compatibility
            if (_stlModels.Count == 1)
            {
                _stlPath = filePath;
                _modelGroup = model;

                if (string.IsNullOrEmpty(_projectFileId))
                {
                    _projectFileId = GenerateUniqueId();
                }
            }

            // Zero means the zoom to fit all content happens at once, with no animation.
            viewport.ZoomExtents(0);
            CriarPlanosDeSistema();
            PopulateDesignTree();

            StlModelEntry entryRef = entry;
            // The undo closure captures this entry, so undoing removes exactly this model even
            // after other STLs are loaded.
            PushUndo("Carregar STL: " + entry.Name, () =>
            {
                RemoverStl(entryRef);
                PopulateDesignTree();
            });
            // Called last, after the new model is in the viewport and in _stlModels.
            InvalidarCacheRaioDaCena();
        }

        /// <summary>
        /// Gives each direct GeometryModel3D child a new mid-gray material (180,180,180) on both
        /// front and back faces, so the inside of open meshes is shaded too. Models nested in inner
        /// groups are left as they are.
        /// </summary>
        void AplicarMaterialCinza(System.Windows.Media.Media3D.Model3DGroup group)
        {
            foreach (System.Windows.Media.Media3D.GeometryModel3D gm in group.Children.OfType<System.Windows.Media.Media3D.GeometryModel3D>())
            {
                gm.Material = HelixToolkit.Wpf.MaterialHelper.CreateMaterial(System.Windows.Media.Color.FromRgb(180, 180, 180));
                gm.BackMaterial = gm.Material;
            }
        }

        /// <summary>
        /// Tints an STL's direct geometry children blue, or turns them gray again. Turning
        /// highlight off always applies gray, not whatever material the model had before.
        /// </summary>
        void SetStlHighlight(StlModelEntry stlEntry, bool highlight)
        {
            if (stlEntry == null || stlEntry.ModelGroup == null) return;
            if (highlight)
            {
                // One blue material instance is shared by every child of this STL.
                System.Windows.Media.Media3D.Material blueMat = HelixToolkit.Wpf.MaterialHelper.CreateMaterial(System.Windows.Media.Color.FromRgb(80, 130, 220));
                foreach (System.Windows.Media.Media3D.GeometryModel3D gm in stlEntry.ModelGroup.Children.OfType<System.Windows.Media.Media3D.GeometryModel3D>())
                {
                    gm.Material = blueMat;
                    gm.BackMaterial = blueMat;
                }
            }
            else
            {
                AplicarMaterialCinza(stlEntry.ModelGroup);
            }
        }

        /// <summary>
        /// The callback the STL picker calls. Out-of-range indices are ignored.
        /// </summary>
        void OnStlSelectionHighlightChanged(int stlIndex, bool selected)
        {
            if (stlIndex < 0 || stlIndex >= _stlModels.Count) return;
            SetStlHighlight(_stlModels[stlIndex], selected);
        }

        /// <summary>
        /// Turns every loaded STL back to gray. It runs after the STL picker closes.
        /// </summary>
        void LimparTodosStlHighlights()
        {
            foreach (StlModelEntry stl in _stlModels)
            {
                SetStlHighlight(stl, false);
            }
        }

        /// <summary>
        /// The callback the plane picker calls. Out-of-range indices are ignored, as with STLs.
        /// </summary>
        void OnPlaneSelectionHighlightChanged(int planeIndex, bool selected)
        {
            if (planeIndex < 0 || planeIndex >= _planeMeshes.Count) return;
            SetPlaneHighlight(_planeMeshes[planeIndex], selected);
        }

        /// <summary>
        /// Takes the highlight off every plane in _planeMeshes after the plane picker closes.
        /// </summary>
        void LimparTodosPlaneHighlights()
        {
            foreach (ModelVisual3D plane in _planeMeshes)
            {
                SetPlaneHighlight(plane, false);
            }
        }

        /// <summary>
        /// Takes each STL visual out of the viewport and empties _stlModels. Sensor STL links are
        /// stored as indices and are left as they are; every read of them range-checks the index.
        /// </summary>
        void RemoverTodosStlDoViewport()
        {
            foreach (StlModelEntry stl in _stlModels)
            {
                if (stl.Visual != null && viewport.Children.Contains(stl.Visual))
                    viewport.Children.Remove(stl.Visual);
            }
            _stlModels.Clear();
        }

        /// <summary>
        /// Maps a viewport hit to a position in _stlModels, or -1 when the hit is null, has no
        /// visual or matches no STL. The first matching entry wins.
        /// </summary>
        int FindStlIndexFromHit(HelixToolkit.Wpf.Viewport3DHelper.HitResult hit)
        {
            if (hit == null || hit.Visual == null) return -1;

            System.Windows.Media.Media3D.Visual3D hitVisual = hit.Visual;

            // Check ModelVisual3D match
            for (int i = 0; i < _stlModels.Count; i++)
            {
                StlModelEntry entry = _stlModels[i];
                // The normal case: entry.Visual wraps the whole Model3DGroup, so a hit on any of
                // its triangles usually reports that visual.
                if (entry.Visual == hitVisual) return i;

                // Check GeometryModel3D match
                if (entry.Visual != null)
                {
                    System.Windows.Media.Media3D.ModelVisual3D mv = entry.Visual;
                    if (mv != null && mv.Content != null)
                    {
                        // This covers a hit visual whose content is a single GeometryModel3D that
                        // is also a direct child of this entry's group.
                        System.Windows.Media.Media3D.ModelVisual3D hitMv = hitVisual as System.Windows.Media.Media3D.ModelVisual3D;
                        if (hitMv != null && hitMv.Content != null)
                        {
                            System.Windows.Media.Media3D.GeometryModel3D hitGm = hitMv.Content as System.Windows.Media.Media3D.GeometryModel3D;
                            if (hitGm != null && entry.ModelGroup != null)
                            {
                                foreach (System.Windows.Media.Media3D.Model3D m3 in entry.ModelGroup.Children)
                                {
                                    if (m3 == hitGm) return i;
                                }
                            }
                        }
                    }
                }
            }

            // Fallback: check model directly against all STL model groups
            if (hit.Model != null)
            {
                for (int i = 0; i < _stlModels.Count; i++)
                {
                    StlModelEntry entry = _stlModels[i];
                    if (entry.ModelGroup != null)
                    {
                        foreach (System.Windows.Media.Media3D.Model3D m3 in entry.ModelGroup.Children)
                        {
                            if (m3 == hit.Model) return i;
                        }
                    }
                }
            }

            return -1;
        }
    }
}

/*
 * Saves, loads, clears and creates the scene of a 3D project: STL models, planes, sensor spheres,
 * plane–STL links and sketches. SaveProjectToFile turns live objects into ProjectSerializer
 * records, storing cross-references as list positions (-1 when absent). LoadProjectFromFile clears
 * the scene, then rebuilds items in dependency order: STLs first, then planes, then sensors,
 * links, sketches and selection. The STL and plane loaders return maps from saved positions to
 * rebuilt items, and the later loaders resolve every reference through those maps. The first three
 * entries of _planeMeshes are treated as the system X, Y and Z planes throughout.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Collections.Generic;

namespace _ELLENO
{
    public partial class MainWindow : System.Windows.Window
    {
        // ══════════════════════════════════════════════════════════════
        //  P R O J E T O  –  Limpeza, Criacao e Serializacao
        // ══════════════════════════════════════════════════════════════

        private void LimparPlano()
        {
            // Without a plane visual root there is nothing to clear, and no plane state is reset
            // either.
            if (_planeVisualRoot == null) return;
            // Iterates over a snapshot because matching entries are removed from _planeMeshes
            // inside the loop. Only entries at positions 3 and up are removed, so the kept entries
            // at 0 to 2 never shift.
            foreach (var m in _planeMeshes.ToList())
            {
                PlaneComponents plane;
                _planeComponents.TryGetValue(m, out plane);
                int idx = _planeMeshes.IndexOf(m);
                // Keeps a plane when its components flag it as a system plane or when it sits at
                // position 0, 1 or 2. Every other plane loses its link, its viewport visuals and
                // both registry entries.
                if (plane != null && plane.IsSystemPlane || idx < 3) continue;
                RemoverVinculoDoPlano(m);
                RemoverPlanoComponentesDoViewport(m, plane);
                _planeComponents.Remove(m);
                _planeMeshes.Remove(m);
            }
            // Also drops the picked points and the defined flag, so a half-finished plane
            // definition does not survive the clear.
            _planePoints.Clear();
            _planeDefined = false;
        }

        /// <summary>
        /// Maps a 0-based position to a label: 0, 1 and 2 give the axis planes, and any other index
        /// is shown 1-based, so index 3 gives "Plano 4".
        /// </summary>
        private string GetPlaneDisplayName(int index)
        {
            if (index == 0) return "Plano X";
            if (index == 1) return "Plano Y";
            if (index == 2) return "Plano Z";
            return $"Plano {index + 1}";
        }

        private bool IsSystemPlane(ModelVisual3D planeMesh)
        {
            // A mesh that is null or not in _planeMeshes is never a system plane.
            if (planeMesh == null) return false;
            int index = _planeMeshes.IndexOf(planeMesh);
            if (index < 0) return false;
            // Positions 0 to 2 count as system planes whatever their IsSystemPlane flag says.
            if (index < 3) return true;
            return _planeComponents.TryGetValue(planeMesh, out PlaneComponents plane) && plane.IsSystemPlane;
        }

        private bool IsPlaneVisible(ModelVisual3D planeMesh)
        {
            // A plane counts as shown only while its mesh is a child of the plane visual root, so
            // hiding means removal from that root.
            return _planeVisualRoot != null && _planeVisualRoot.Children.Contains(planeMesh);
        }

        /// <summary>
        /// Rebuilds the visuals of a hidden system plane as a hover preview and records it in
        /// _hoverPreviewPlaneMesh. OcultarPlanoHoverPreview uses that record to remove the visuals
        /// again.
        /// </summary>
        private void MostrarPlanoHoverPreview(ModelVisual3D planeMesh)
        {
            if (planeMesh == null) return;
            // Only system planes get a preview, and a plane that is already visible is left alone
            // so its visuals are not rebuilt twice.
            if (!IsSystemPlane(planeMesh)) return;
            if (IsPlaneVisible(planeMesh)) return;
            if (!_planeComponents.TryGetValue(planeMesh, out PlaneComponents plane)) return;
            RebuildPlaneVisuals(planeMesh, plane);
            // Recorded only after the rebuild, so an early return leaves any earlier preview
            // reference as it was.
            _hoverPreviewPlaneMesh = planeMesh;
        }

        private void OcultarPlanoHoverPreview()
        {
            // Nothing to undo when no preview was shown.
            if (_hoverPreviewPlaneMesh == null) return;
            // The visuals are removed only when the plane still has components. The reference is
            // cleared either way, so a second call does nothing.
            if (_planeComponents.TryGetValue(_hoverPreviewPlaneMesh, out PlaneComponents plane))
                RemoverPlanoComponentesDoViewport(_hoverPreviewPlaneMesh, plane);
            // Clearing the reference keeps a later call from removing the visuals of a plane the
            // user has since made visible.
            _hoverPreviewPlaneMesh = null;
        }

        // ────────────────────────────────────────────────────────
        //  SERIALIZACAO – SALVAR
        // ────────────────────────────────────────────────────────
        private void SaveProjectToFile(string filePath)
        {
            // Gathers the whole scene into a ProjectData record and writes it with
            // ProjectSerializer.SaveProject. Planes, STLs, sensors and sketches are referenced by
            // their current list positions, which LoadProjectFromFile resolves back through its
            // index maps.
            var project = new ProjectSerializer.ProjectData();

            // ── STL Path principal (compatibilidade) ──
            project.StlPath = _stlPath;

            // ── Salvar FileId do projeto ──
            if (string.IsNullOrEmpty(_projectFileId))
                _projectFileId = GenerateUniqueId();
            // A project with no id gets one here and keeps it for later saves. LoadProjectFromFile
            // restores it from the file.
            project.FileId = _projectFileId;

            // ── Salvar TODOS os STLs e seus transforms ──
            foreach (var model in _stlModels)
            {
                // Each STL keeps its own path, name, visibility, id and transform stack. The
                // loader skips entries whose file no longer exists, which is why it remaps STL
                // positions.
                var stlData = new ProjectSerializer.StlModelData();
                stlData.FilePath = model.FilePath;
                stlData.Name = model.Name;
                stlData.IsVisible = model.IsVisible;
                stlData.ModelId = model.ModelId;
                // A model with no group or no transform is saved without transforms and loads back
                // untransformed.
                if (model.ModelGroup != null && model.ModelGroup.Transform != null)
                    stlData.Transforms = ProjectSerializer.ExtractTransforms(model.ModelGroup.Transform);
                project.StlModels.Add(stlData);
            }

            // ── Planos ──
            for (int i = 0; i < _planeMeshes.Count; i++)
            {
                // The loop index i is the saved plane index. Other records point at planes by this
                // position.
                var pm = _planeMeshes[i];
                // Planes without components are skipped, so saved Index values can have gaps. The
                // loader keys its map by Index, not by list order, for that reason.
                if (!_planeComponents.TryGetValue(pm, out PlaneComponents plane)) continue;

                var pd = new ProjectSerializer.PlaneData();
                pd.Index = i;
                // Positions 0 to 2 are saved as system planes even if their flag is unset,
                // matching IsSystemPlane.
                pd.IsSystemPlane = plane.IsSystemPlane || i < 3;
                // Visibility is saved as membership in the plane visual root, the same test
                // IsPlaneVisible uses.
                pd.IsVisible = _planeVisualRoot != null && _planeVisualRoot.Children.Contains(pm);
                pd.Origin = new ProjectSerializer.Point3DData(plane.Origin);
                pd.Normal = new ProjectSerializer.Vector3DData(plane.Normal);
                pd.U = new ProjectSerializer.Vector3DData(plane.U);
                pd.V = new ProjectSerializer.Vector3DData(plane.V);
                pd.HalfUPos = plane.HalfUPos;
                pd.HalfUNeg = plane.HalfUNeg;
                pd.HalfVPos = plane.HalfVPos;
                pd.HalfVNeg = plane.HalfVNeg;
                pd.ParentDistance = plane.ParentDistance;
                pd.ParentSideSign = plane.ParentSideSign;
                pd.RotationX = plane.RotationX;
                pd.RotationY = plane.RotationY;
                pd.RotationZ = plane.RotationZ;
                pd.InclinationX = plane.InclinationX;
                pd.InclinationY = plane.InclinationY;
                pd.InclinationZ = plane.InclinationZ;

                // The parent is stored as a position in _planeMeshes. It is resolved only after
                // all planes are rebuilt, so a parent can come after its child in the list.
                if (plane.ParentMesh != null)
                    pd.ParentIndex = _planeMeshes.IndexOf(plane.ParentMesh);

                project.Planes.Add(pd);
            }

            // ── Sensores ──
            for (int i = 0; i < _sensorMarkers.Count; i++)
            {
                // Sensors are saved in _sensorMarkers order. SelectedSensorIndex and the reload
                // depend on that order being kept.
                var sm = _sensorMarkers[i];
                var sd = new ProjectSerializer.SensorData();
                sd.Center = new ProjectSerializer.Point3DData(sm.Center);
                sd.Radius = sm.Radius;
                // Salvar ID do sensor
                if (_sensorIds.TryGetValue(sm, out string sid))
                    sd.Id = sid;
                // Salvar nome do sensor
                if (_sensorNames.TryGetValue(sm, out string sn)) sd.Name = sn;
                // Salvar vínculo com STL
                if (_sensorLinkedStl.TryGetValue(sm, out int stlIdx))
                    sd.LinkedStlIndex = stlIdx;
                else
                    sd.LinkedStlIndex = -1;
                // Salvar vínculo com plano
                if (_sensorLinkedPlane.TryGetValue(sm, out ModelVisual3D linkedPlane) && linkedPlane != null)
                    sd.LinkedPlaneIndex = _planeMeshes.IndexOf(linkedPlane);
                else
                    sd.LinkedPlaneIndex = -1;
                // A sensor with no STL or plane link is saved with -1 for that link. On load, -1
                // never matches a map key, so no link is restored.
                project.Sensors.Add(sd);
            }

            // ── Vinculos Plano-STL ──
            foreach (var link in _linkedPlanes)
            {
                // A link whose plane is no longer in _planeMeshes gets PlaneIndex -1 and is
                // dropped on load.
                var ld = new ProjectSerializer.PlaneLinkData();
                ld.PlaneIndex = _planeMeshes.IndexOf(link.PlaneMesh);
                ld.LastOrigin = new ProjectSerializer.Point3DData(link.LastOrigin);
                ld.LastNormal = new ProjectSerializer.Vector3DData(link.LastNormal);
                // The STL index list is copied so later edits to the live link do not change the
                // saved record.
                ld.Name = link.Name;
                // Salvar índices dos STLs vinculados
                ld.LinkedStlIndices = link.LinkedStlIndices != null ?
                    new List<int>(link.LinkedStlIndices) : new List<int>();
                project.PlaneLinks.Add(ld);
            }

            // ── Transform agregado do modelo ──
            if (_modelGroup != null && _modelGroup.Transform != null)
                project.StlTransforms = ProjectSerializer.ExtractTransforms(_modelGroup.Transform);

            // ── Seleccao ──
            if (_selectedPlaneMesh != null)
                project.SelectedPlaneIndex = _planeMeshes.IndexOf(_selectedPlaneMesh);
            // Selection is saved as list positions. A plane selection goes through planeIdxMap on
            // load, while a sensor selection indexes the rebuilt marker list directly.
            if (_selectedSensor != null)
                project.SelectedSensorIndex = _sensorMarkers.IndexOf(_selectedSensor);

            // ── Estado da ArvoreDeProjeto (TreeView) ──
            project.TreeState = CapturarEstadoArvoreParaProjeto();

            // ── Esboços (Sketch) ──
            for (int i = 0; i < _sketches.Count; i++)
            {
                // Sketches and their geometries are saved in list order, so ActiveSketchIndex can
                // be a plain position.
                var sketch = _sketches[i];
                var sketchData = new ProjectSerializer.SketchData();
                sketchData.Name = sketch.Name;
                sketchData.IsVisible = sketch.IsVisible;
                // A sketch with no linked plane, or one whose plane is gone, is saved with -1 and
                // loads unattached.
                sketchData.LinkedPlaneIndex = sketch.LinkedPlane != null ? _planeMeshes.IndexOf(sketch.LinkedPlane) : -1;
                foreach (var geom in sketch.Geometries)
                {
                    var geomData = new ProjectSerializer.SketchGeometryData();
                    geomData.Name = geom.Name;
                    geomData.Type = geom.Type;
                    geomData.IsVisible = geom.IsVisible;
                    // Circles and points share the center and radius fields, and lines use the two
                    // edge points. Any other type is saved with only name, type and visibility.
                    if (geom.Type == "Circunferencia" || geom.Type == "Ponto")
                    {
                        geomData.Center = new ProjectSerializer.Point3DData(geom.Center);
                        geomData.Radius = geom.Radius;
                    }
                    else if (geom.Type == "Linha")
                    {
                        geomData.EdgeP1 = new ProjectSerializer.Point3DData(geom.EdgeP1);
                        geomData.EdgeP2 = new ProjectSerializer.Point3DData(geom.EdgeP2);
                    }
                    // Geometries keep their list order, which the loader reproduces.
                    sketchData.Geometries.Add(geomData);
                }
                project.Sketches.Add(sketchData);
            }
            // -1 means no active sketch.
            project.ActiveSketchIndex = _activeSketch != null ? _sketches.IndexOf(_activeSketch) : -1;

            // ── Escrever arquivo ──
            ProjectSerializer.SaveProject(filePath, project);
        }

        // ────────────────────────────────────────────────────────
        //  SERIALIZACAO – CARREGAR
        // ────────────────────────────────────────────────────────
        private void LoadProjectFromFile(string filePath)
        {
            // Reads the file before anything is cleared. If reading throws, the caller's catch
            // runs and the current scene is left unchanged.
            var project = ProjectSerializer.LoadProject(filePath);

            // ── Limpar tudo antes de carregar ──
            LimparPlano();
            // Clears in stages. LimparPlano drops non-system planes and picked points.
            // LimparProjetoAtual then removes everything else, including the system planes, since
            // the file carries its own copies of those.
            LimparMedicoes();
            // The project id is restored only after this reset, because LimparProjetoAtual sets
            // _projectFileId to null.
            LimparProjetoAtual();

            // ── Restaurar FileId ──
            if (!string.IsNullOrEmpty(project.FileId))
                _projectFileId = project.FileId;
            else
                _projectFileId = GenerateUniqueId();

            // ── Carregar STL(s) ──
            var stlIdxMap = CarregarStlsDoProjeto(project);

            // ── Reconstruir planos ──
            var planeIdxMap = CarregarPlanosDoProjeto(project);

            // ── Reconstruir sensores ──
            CarregarSensoresDoProjeto(project, planeIdxMap, stlIdxMap);

            // ── Reconstruir vínculos ──
            CarregarVinculosDoProjeto(project, planeIdxMap, stlIdxMap);

            // ── Esboços ──
            CarregarEsbocosDoProjeto(project, planeIdxMap);

            // ── Selecao ──
            RestaurarSelecaoDoProjeto(project, planeIdxMap);

            // The tree is rebuilt only after every loader has finished, so it shows the restored
            // sensors, planes and sketches.
            PopulateDesignTree();

            // Saved expand and selection state can only be applied once the tree nodes exist,
            // hence after PopulateDesignTree.
            if (project.TreeState != null)
                RestaurarEstadoArvoreDoProjeto(project.TreeState);
        }

        // ── Sub-método: Carregar STLs do projeto ──
        private Dictionary<int, int> CarregarStlsDoProjeto(ProjectSerializer.ProjectData project)
        {
            // Maps each saved STL position to its new position in _stlModels. For example, three
            // saved STLs with the second file missing give {0→0, 2→1}, and a saved reference to
            // STL 1 then matches no key.
            var stlIdxMap = new Dictionary<int, int>();
            // Newer files list every STL. Older files only carry StlPath plus one aggregate
            // transform, handled by CarregarStlLegado.
            if (project.StlModels != null && project.StlModels.Count > 0)
            {
                foreach (var stlData in project.StlModels)
                {
                    // Missing paths are skipped silently and leave no map entry, so anything
                    // linked to them loads unlinked.
                    if (string.IsNullOrEmpty(stlData.FilePath) || !File.Exists(stlData.FilePath)) continue;
                    // A file that fails to read is reported and skipped, and the remaining STLs
                    // still load.
                    try
                    {
                        var reader = new HelixToolkit.Wpf.StLReader();
                        var modelGroup = reader.Read(stlData.FilePath);
                        if (modelGroup == null) continue;
                        // Restored models get the gray material, whatever appearance they had
                        // before.
                        AplicarMaterialCinza(modelGroup);

                        // Only a non-empty transform list is rebuilt, so the group otherwise keeps
                        // the reader's default transform.
                        if (stlData.Transforms != null && stlData.Transforms.Count > 0)
                            modelGroup.Transform = ProjectSerializer.RebuildTransforms(stlData.Transforms);

                        var modelVisual = new ModelVisual3D { Content = modelGroup };
                        var entry = new StlModelEntry
                        {
                            FilePath = stlData.FilePath,
                            Name = stlData.Name,
                            ModelGroup = modelGroup,
                            Visual = modelVisual,
                            IsVisible = stlData.IsVisible,
                            ModelId = !string.IsNullOrEmpty(stlData.ModelId) ? stlData.ModelId : GenerateUniqueId()
                        };
                        // The entry is added right after the map is updated, so _stlModels.Count
                        // is the new model's position.
                        stlIdxMap[project.StlModels.IndexOf(stlData)] = _stlModels.Count;
                        _stlModels.Add(entry);
                        // Hidden models are still registered in _stlModels but not added to the
                        // viewport.
                        if (stlData.IsVisible)
                            viewport.Children.Add(modelVisual);
                    }
                    catch (Exception ex) { MessageBox.Show("Erro ao carregar STL " + Path.GetFileName(stlData.FilePath) + ": " + ex.Message); }
                }
                // Manter compatibilidade: STL principal = o primeiro
                if (_stlModels.Count > 0)
                {
                    // The first model that loaded becomes the primary one for code that still uses
                    // _stlPath and _modelGroup.
                    _stlPath = _stlModels[0].FilePath;
                    _modelGroup = _stlModels[0].ModelGroup;
                }
                // Runs even if every STL failed to load.
                viewport.ZoomExtents();
            }
            else if (!string.IsNullOrEmpty(project.StlPath) && File.Exists(project.StlPath))
            {
                // In the legacy format the single model is saved position 0 and, when loaded, is
                // also position 0.
                CarregarStlLegado(project);
                // The map is filled only when a model is actually present in _stlModels.
                if (_stlModels.Count > 0) stlIdxMap[0] = 0;
            }
            // An empty map means no saved STL reference will resolve.
            return stlIdxMap;
        }

        // ── Sub-método: Carregar STL legado ──
        private void CarregarStlLegado(ProjectSerializer.ProjectData project)
        {
            // Loads the single-model format into _stlPath and _modelGroup, applying the saved
            // aggregate transform, and registers it as a visible entry in _stlModels.
            try
            {
                // _stlPath is set before reading, so it holds the path even if the read fails.
                _stlPath = project.StlPath;
                var reader = new HelixToolkit.Wpf.StLReader();
                var modelGroup = reader.Read(_stlPath);
                if (modelGroup != null)
                {
                    _modelGroup = modelGroup;
                    AplicarMaterialCinza(_modelGroup);
                }
                // The aggregate transform saved from _modelGroup is applied back to the group.
                if (project.StlTransforms != null && project.StlTransforms.Count > 0)
                    _modelGroup.Transform = ProjectSerializer.RebuildTransforms(project.StlTransforms);

                // The group is wrapped in its own visual so it can be shown and hidden like any
                // other model entry.
                var modelVisual = new ModelVisual3D { Content = _modelGroup };
                var stlEntry = new StlModelEntry
                {
                    FilePath = _stlPath,
                    Name = Path.GetFileNameWithoutExtension(_stlPath),
                    ModelGroup = _modelGroup,
                    Visual = modelVisual,
                    IsVisible = true,
                    ModelId = GenerateUniqueId()
                };
                // Legacy models always load visible, with a new id, since the old format stored
                // neither.
                _stlModels.Add(stlEntry);
                viewport.Children.Add(modelVisual);
                viewport.ZoomExtents();
            }
            catch (Exception ex) { MessageBox.Show("Erro ao carregar STL " + Path.GetFileName(project.StlPath) + ": " + ex.Message); }
        }

        // ── Sub-método: Carregar Planos do projeto ──
        private Dictionary<int, ModelVisual3D> CarregarPlanosDoProjeto(ProjectSerializer.ProjectData project)
        {
            // Maps each saved plane Index to the mesh rebuilt for it. Sensors, links, sketches and
            // selection all resolve plane references through this map.
            var planeIdxMap = new Dictionary<int, ModelVisual3D>();
            for (int i = 0; i < project.Planes.Count; i++)
            {
                var pd = project.Planes[i];
                // CriarPlanoQuad builds from these shared plane fields. After the loop they still
                // hold the last loaded plane, which ResetSensor and AbrirEditorSensor read.
                _planeOrigin = pd.Origin.ToPoint3D();
                _planeNormal = pd.Normal.ToVector3D();
                _planeU = pd.U.ToVector3D();
                _planeV = pd.V.ToVector3D();
                _planeHalfUPos = pd.HalfUPos;
                _planeHalfUNeg = pd.HalfUNeg;
                _planeHalfVPos = pd.HalfVPos;
                _planeHalfVNeg = pd.HalfVNeg;
                // Marks the plane fields as filled in before the quad is built from them.
                _planeDefined = true;
                // The plane is built from the current plane fields. The loader then takes it to be
                // the last entry of _planeMeshes.
                CriarPlanoQuad();

                // If no mesh exists after the build, this saved plane gets no map entry, and
                // references to it are dropped.
                if (_planeMeshes.Count > 0)
                {
                    var newMesh = _planeMeshes[_planeMeshes.Count - 1];
                    // Keyed by the saved Index rather than i, because gaps in saved indices must
                    // be kept for references to match.
                    planeIdxMap[pd.Index] = newMesh;
                    if (_planeComponents.TryGetValue(newMesh, out PlaneComponents plane))
                    {
                        // These values are applied after the quad is built, so they restore state
                        // the geometry fields alone do not carry.
                        plane.IsSystemPlane = pd.IsSystemPlane;
                        plane.ParentDistance = pd.ParentDistance;
                        plane.ParentSideSign = pd.ParentSideSign;
                        plane.RotationX = pd.RotationX;
                        plane.RotationY = pd.RotationY;
                        plane.RotationZ = pd.RotationZ;
                        plane.InclinationX = pd.InclinationX;
                        plane.InclinationY = pd.InclinationY;
                        plane.InclinationZ = pd.InclinationZ;
                        // Planes saved hidden are built and then taken out of the viewport, so
                        // they stay registered but invisible.
                        if (!pd.IsVisible && _planeVisualRoot != null)
                            RemoverPlanoComponentesDoViewport(newMesh, plane);
                    }
                }
            }

            // Resolver pais dos planos
            foreach (var pd in project.Planes)
            {
                // Parents are linked in a second pass, after every plane exists. A parent saved
                // after its child can then still be found. A link is made only when both ends were
                // rebuilt.
                if (pd.ParentIndex >= 0 && planeIdxMap.ContainsKey(pd.Index)
                    && planeIdxMap.ContainsKey(pd.ParentIndex)
                    && _planeComponents.TryGetValue(planeIdxMap[pd.Index], out PlaneComponents plane))
                {
                    plane.ParentMesh = planeIdxMap[pd.ParentIndex];
                }
            }

            // The map stays valid until the next clear, since it holds the live mesh objects.
            return planeIdxMap;
        }

        // ── Sub-método: Carregar Sensores do projeto ──
        private void CarregarSensoresDoProjeto(ProjectSerializer.ProjectData project, Dictionary<int, ModelVisual3D> planeIdxMap, Dictionary<int, int> stlIdxMap)
        {
            // Sensors are appended in saved order, which keeps SelectedSensorIndex valid as a
            // direct position.
            foreach (var sd in project.Sensors)
            {
                var sphere = new HelixToolkit.Wpf.SphereVisual3D();
                sphere.Center = sd.Center.ToPoint3D();
                // A missing or non-positive saved radius falls back to 0.8 × CalcRadius(), the
                // same size CriarSensorNoHit uses for new sensors.
                sphere.Radius = sd.Radius > 0 ? sd.Radius : CalcRadius() * 0.8;
                sphere.Material = HelixToolkit.Wpf.Materials.Red;
                // Every restored sensor starts red, the unselected color.
                // RestaurarSelecaoDoProjeto later turns the selected one orange.
                viewport.Children.Add(sphere);
                _sensorMarkers.Add(sphere);
                // Restaurar ID do sensor
                _sensorIds[sphere] = !string.IsNullOrEmpty(sd.Id) ? sd.Id : GenerateUniqueId();
                // Restaurar nome do sensor
                if (!string.IsNullOrEmpty(sd.Name))
                    _sensorNames[sphere] = sd.Name;
                // Restaurar vínculo com STL
                if (stlIdxMap.TryGetValue(sd.LinkedStlIndex, out int stlIdx))
                    _sensorLinkedStl[sphere] = stlIdx;
                // Restaurar vínculo com plano
                if (sd.LinkedPlaneIndex >= 0 && planeIdxMap.ContainsKey(sd.LinkedPlaneIndex))
                    _sensorLinkedPlane[sphere] = planeIdxMap[sd.LinkedPlaneIndex];
            }
        }

        // ── Sub-método: Carregar Vínculos Plano-STL ──
        private void CarregarVinculosDoProjeto(ProjectSerializer.ProjectData project, Dictionary<int, ModelVisual3D> planeIdxMap, Dictionary<int, int> stlIdxMap)
        {
            // Restores plane–STL links and translates their STL positions through stlIdxMap. Links
            // whose plane was not rebuilt are dropped.
            foreach (var ld in project.PlaneLinks)
            {
                if (ld.PlaneIndex >= 0 && planeIdxMap.ContainsKey(ld.PlaneIndex))
                {
                    // LastOrigin and LastNormal are restored as saved, not recomputed from the
                    // rebuilt plane.
                    var link = new PlaneLink
                    {
                        PlaneMesh = planeIdxMap[ld.PlaneIndex],
                        LastOrigin = ld.LastOrigin.ToPoint3D(),
                        LastNormal = ld.LastNormal.ToVector3D(),
                        Name = ld.Name
                    };
                    // Restaurar índices dos STLs vinculados
                    if (ld.LinkedStlIndices != null)
                        link.LinkedStlIndices = ld.LinkedStlIndices.Where(stlIdxMap.ContainsKey).Select(i => stlIdxMap[i]).ToList();
                    // STL indices with no map entry are filtered out, so a link can survive with
                    // an empty STL list. For example, saved [1, 2] with map {0→0, 2→1} gives [1].
                    _linkedPlanes.Add(link);
                }
            }
        }

        // ── Sub-método: Restaurar Seleção do projeto ──
        private void RestaurarSelecaoDoProjeto(ProjectSerializer.ProjectData project, Dictionary<int, ModelVisual3D> planeIdxMap)
        {
            // A plane selection is applied only if that plane was rebuilt, and it gets its
            // highlight here.
            if (project.SelectedPlaneIndex >= 0 && planeIdxMap.ContainsKey(project.SelectedPlaneIndex))
            {
                _selectedPlaneMesh = planeIdxMap[project.SelectedPlaneIndex];
                SetPlaneHighlight(_selectedPlaneMesh, true);
            }
            // The range check guards against sensors missing from the file. It works because
            // sensors load in saved order.
            if (project.SelectedSensorIndex >= 0 && project.SelectedSensorIndex < _sensorMarkers.Count)
            {
                // SelecionarSensor also logs a "Sensor selecionado" action during load.
                SelecionarSensor(_sensorMarkers[project.SelectedSensorIndex]);
            }
        }

        // ── Sub-método: Carregar Esboços do projeto ──
        private void CarregarEsbocosDoProjeto(ProjectSerializer.ProjectData project, Dictionary<int, ModelVisual3D> planeIdxMap)
        {
            // Older files may have no sketch list at all, so null is treated the same as empty.
            if (project.Sketches == null || project.Sketches.Count == 0) return;

            foreach (var sketchData in project.Sketches)
            {
                ModelVisual3D linkedPlane = null;
                // Sketches whose plane was not rebuilt load unattached.
                if (sketchData.LinkedPlaneIndex >= 0 && planeIdxMap.ContainsKey(sketchData.LinkedPlaneIndex))
                    linkedPlane = planeIdxMap[sketchData.LinkedPlaneIndex];

                var sketch = new SketchEntry
                {
                    Name = sketchData.Name,
                    IsVisible = sketchData.IsVisible,
                    LinkedPlane = linkedPlane
                };

                // Circles need the plane's Normal, U and V to be drawn, so they fetch the linked
                // plane's components.
                PlaneComponents planeComp = null;
                if (linkedPlane != null)
                    _planeComponents.TryGetValue(linkedPlane, out planeComp);

                foreach (var geomData in sketchData.Geometries)
                {
                    var geom = new SketchGeometryEntry
                    {
                        Name = geomData.Name,
                        Type = geomData.Type,
                        IsVisible = geomData.IsVisible
                    };

                    // A circle is restored only when its plane components exist. Without them the
                    // geometry entry is kept, but with no center, radius or visual.
                    if (geomData.Type == "Circunferencia" && geomData.Center != null && planeComp != null)
                    {
                        geom.Center = geomData.Center.ToPoint3D();
                        geom.Radius = geomData.Radius;
                        geom.Visual = CriarCircunferenciaVisual(geom.Center, geom.Radius,
                            planeComp.Normal, planeComp.U, planeComp.V, 0, 0);
                    }
                    else if (geomData.Type == "Linha" && geomData.EdgeP1 != null && geomData.EdgeP2 != null)
                    {
                        // Lines are stored as absolute 3D points and need no plane data.
                        geom.EdgeP1 = geomData.EdgeP1.ToPoint3D();
                        geom.EdgeP2 = geomData.EdgeP2.ToPoint3D();
                        geom.Visual = CriarLinhaVisual(geom.EdgeP1, geom.EdgeP2);
                    }
                    else if (geomData.Type == "Ponto" && geomData.Center != null)
                    {
                        // Points get only a center here. The saved radius is not applied to the
                        // restored geometry.
                        geom.Center = geomData.Center.ToPoint3D();
                        geom.Visual = CriarPontoVisual(geom.Center);
                    }

                    // A geometry is drawn only if both it and its sketch are visible. Hidden ones
                    // keep their visual for later showing.
                    if (geom.Visual != null && geom.IsVisible && sketch.IsVisible)
                        viewport.Children.Add(geom.Visual);

                    // Entries with no visual are still added, which keeps list positions and
                    // names.
                    sketch.Geometries.Add(geom);
                }

                // Sketches are appended in saved order, so ActiveSketchIndex can be used as a
                // direct position.
                _sketches.Add(sketch);
            }

            // Restaurar esboço ativo
            if (project.ActiveSketchIndex >= 0 && project.ActiveSketchIndex < _sketches.Count)
                _activeSketch = _sketches[project.ActiveSketchIndex];
        }

        // ────────────────────────────────────────────────────────
        //  LIMPAR PROJETO ATUAL
        // ────────────────────────────────────────────────────────
        private void LimparProjetoAtual()
        {
            // ── Remover sensores ──
            var sensorsToRemove = _sensorMarkers.ToList();
            // Removes the sensor visuals from the viewport before the registries are cleared. Only
            // spheres actually in the viewport are removed.
            foreach (var s in sensorsToRemove)
            {
                if (viewport.Children.Contains(s))
                    viewport.Children.Remove(s);
            }
            // All maps keyed by sensor are cleared together, so no entry outlives its sphere.
            _sensorMarkers.Clear();
            _sensorNames.Clear();
            _sensorIds.Clear();
            _sensorLinkedStl.Clear();
            _sensorLinkedPlane.Clear();
            // Selection is cleared without changing the material, since the sphere is already
            // gone.
            _selectedSensor = null;

            // ── Limpar vínculos ──
            _linkedPlanes.Clear();

            // ── Limpar medições em andamento ──
            LimparMedicoes();

            // ── Remover todos os planos ──
            var meshesToRemove = _planeMeshes.ToList();
            // Unlike LimparPlano, this removes every plane, system ones included.
            foreach (var m in meshesToRemove)
            {
                // Planes with components are removed through their full visual set. A bare mesh is
                // taken out of the visual root directly.
                if (_planeComponents.TryGetValue(m, out PlaneComponents plane))
                {
                    RemoverPlanoComponentesDoViewport(m, plane);
                    _planeComponents.Remove(m);
                }
                else if (_planeVisualRoot != null && _planeVisualRoot.Children.Contains(m))
                {
                    // Handles meshes that were added without a components entry.
                    _planeVisualRoot.Children.Remove(m);
                }
            }
            // Cleared after the loop, since the loop reads the snapshot rather than the live list.
            _planeMeshes.Clear();

            // ── Limpar TODOS os modelos STL do viewport ──
            if (_modelGroup != null)
            {
                // The children and transform of the old group are cleared before it is replaced.
                _modelGroup.Children.Clear();
                _modelGroup.Transform = null;
            }
            // A fresh empty group is assigned, so _modelGroup is not null after a reset.
            _modelGroup = new Model3DGroup();
            // Detaches whatever the scene root showed, in addition to the per-model removal below.
            SceneRoot.Content = null;

            // ── Remover STLs do viewport individualmente ──
            RemoverTodosStlDoViewport();

            // ── Limpar esboços ──
            RemoverTodosEsbocos();

            // ── Limpar padrões circulares de sensores ──
            RemoverTodosPadroesCirculares();

            // ── Limpar undo stack ──
            LimparUndoStack();

            // ── Resetar estado de arquivo ──
            _stlPath = null;
            // The file-level fields are reset last, after every collection that depends on them is
            // empty.
            _selectedPlaneMesh = null;
            // A new plane definition must start from scratch after a reset.
            _planeDefined = false;
            _planePoints.Clear();
            // A null id makes the next save, or the next load, assign a fresh one.
            _projectFileId = null;

            // ── Repopular árvore ──
            PopulateDesignTree();
        }

        // ────────────────────────────────────────────────────────
        //  EVENTOS – FILE MENU
        // ────────────────────────────────────────────────────────
        private void MenuNovoProjeto_Click(object sender, RoutedEventArgs e)
        {
            // Anything but Yes cancels, and the scene stays as it is.
            if (MessageBox.Show("Deseja criar um novo projeto?", "Novo Projeto",
                MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;
            // Clearing the path makes the next Save act as Save As.
            LimparProjetoAtual();
            // Keeps the title and the save target in step with the now-empty project.
            _currentProjectPath = null;
            AtualizarTituloJanela();
        }

        /// <summary>
        /// Loads each chosen STL file into the current scene without clearing it, logging each file
        /// after it loads.
        /// </summary>
        private void MenuAbrirSTL_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Multiselect lets one dialog add several models.
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Abrir STL",
                    Filter = "STL (*.stl)|*.stl|Todos (*.*)|*.*",
                    Multiselect = true
                };
                // ShowDialog returns a nullable bool, so only an explicit true continues.
                if (dlg.ShowDialog() == true)
                {
                    // Files load in the order the dialog returns them.
                    foreach (var fileName in dlg.FileNames)
                    {
                        // If one file throws, the rest of the selection is skipped and a message
                        // box shows the error.
                        CarregarArquivoSTL(fileName);
                        RegistrarAcao("Arquivo", "STL carregado: " + System.IO.Path.GetFileName(fileName));
                    }
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        /// <summary>
        /// Opens a project file and makes it the current save target.
        /// </summary>
        private void MenuAbrirProjeto_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Abrir Projeto",
                    Filter = ProjectSerializer.ProjectFilter,
                    DefaultExt = ProjectSerializer.ProjectExtension
                };
                // Only an explicit true from the dialog loads anything.
                if (dlg.ShowDialog() == true)
                {
                    // The path is set only after loading succeeds. If loading throws, the previous
                    // path and title are kept.
                    LoadProjectFromFile(dlg.FileName);
                    // Later Save commands write back to this file.
                    _currentProjectPath = dlg.FileName;
                    AtualizarTituloJanela();
                    RegistrarAcao("Projeto", "Projeto aberto: " + System.IO.Path.GetFileName(dlg.FileName));
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        /// <summary>
        /// Saves to the current path, or falls back to Save As when the project has never been
        /// saved.
        /// </summary>
        private void MenuSalvarProjeto_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty path means the project has never been saved, so Save As is used to ask
                // for one.
                if (string.IsNullOrEmpty(_currentProjectPath))
                {
                    MenuSalvarProjetoComo_Click(sender, e);
                    return;
                }
                // Overwrites the file with no confirmation.
                SaveProjectToFile(_currentProjectPath);
                AtualizarTituloJanela();
                RegistrarAcao("Projeto", "Projeto salvo");
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        /// <summary>
        /// Asks for a path, saves, and makes that path the current project.
        /// </summary>
        private void MenuSalvarProjetoComo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // AddExtension with DefaultExt appends the project extension when the user types a
                // name without one.
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Salvar Projeto Como",
                    Filter = ProjectSerializer.ProjectFilter,
                    DefaultExt = ProjectSerializer.ProjectExtension,
                    AddExtension = true
                };
                // Canceling the dialog leaves the project path unchanged.
                if (dlg.ShowDialog() == true)
                {
                    // The path becomes current only after the save succeeds.
                    SaveProjectToFile(dlg.FileName);
                    _currentProjectPath = dlg.FileName;
                    AtualizarTituloJanela();
                    RegistrarAcao("Projeto", "Projeto salvo: " + System.IO.Path.GetFileName(dlg.FileName));
                    MessageBox.Show("Projeto salvo com sucesso!\n" + System.IO.Path.GetFileName(dlg.FileName),
                             "Salvar Projeto", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        // ────────────────────────────────────────────────────────
        //  TEMA FLUENT ELLENO
        // ────────────────────────────────────────────────────────
        private static void GarantirTemaFluent8SIM()
        {
            // Merges the Fluent light theme and generic styles into the application resources, at
            // most once per process.
            try
            {
                // Without an application object there are no resources to merge into.
                if (System.Windows.Application.Current == null) return;
                // A static flag makes repeated calls do nothing once the theme has loaded.
                if (_temaFluent8SIMCarregado) return;

                // The merge goes into application-wide resources, so every window gets the styles.
                var resources = System.Windows.Application.Current.Resources;

                // Fluent: cores, brushes, paths e estilos base
                AdicionarResourceDictionaryFluent(resources, "pack://application:,,,/Fluent;component/Themes/Themes/Light.Cobalt.xaml");
                AdicionarResourceDictionaryFluent(resources, "pack://application:,,,/Fluent;component/Themes/Generic.xaml");

                // Set even if a dictionary failed, because AdicionarResourceDictionaryFluent
                // handles its own errors.
                _temaFluent8SIMCarregado = true;
            }
            catch (Exception)
            {
                // Nao falhar a abertura por erro de tema XAML.
            }
        }

        /// <summary>
        /// Merges one dictionary by pack URI, skipping a source already present. Any error, such as
        /// a missing assembly, is ignored.
        /// </summary>
        private static void AdicionarResourceDictionaryFluent(System.Windows.ResourceDictionary resources, string packUri)
        {
            try
            {
                // The URI must be absolute, and a malformed one falls into the catch.
                var uri = new Uri(packUri, UriKind.Absolute);
                // Compares sources so the same dictionary is never merged twice.
                foreach (var existente in resources.MergedDictionaries)
                {
                    if (existente.Source != null && existente.Source == uri)
                        return;
                }
                // Setting Source loads the XAML. That is where a missing resource throws.
                var dicionario = new System.Windows.ResourceDictionary { Source = uri };
                resources.MergedDictionaries.Add(dicionario);
            }
            catch (Exception)
            {
                // Ignorar URI indisponivel no assembly.
            }
        }

        // ────────────────────────────────────────────────────────
        //  S E N S O R E S
        // ────────────────────────────────────────────────────────

        private void SelecionarSensor(HelixToolkit.Wpf.SphereVisual3D s)
        {
            // The previous sensor goes back to red before the new one turns orange, so only one
            // sensor shows as selected.
            if (_selectedSensor != null)
                _selectedSensor.Material = HelixToolkit.Wpf.Materials.Red;
            // Expects a non-null sphere. Setting the material on the next line dereferences it.
            _selectedSensor = s;
            _selectedSensor.Material = HelixToolkit.Wpf.Materials.Orange;
            RegistrarAcao("Sensor", "Sensor selecionado");
        }

        /// <summary>
        /// Returns the custom name if one is set. Otherwise it shows the 1-based position, so the
        /// first sensor is "Sensor 1".
        /// </summary>
        private string GetSensorDisplayName(HelixToolkit.Wpf.SphereVisual3D s)
        {
            if (_sensorNames.TryGetValue(s, out string name) && !string.IsNullOrEmpty(name))
                return name;
            // A sphere not in the list gets position -1, which shows as "Sensor 0".
            int idx = _sensorMarkers.IndexOf(s);
            return $"Sensor {idx + 1}";
        }

        /// <summary>
        /// Moves the selected sensor by one step along dir, for example dir (1,0,0) with a step of
        /// 0.5 adds 0.5 to X. No plane projection is applied.
        /// </summary>
        private void MoverSensor(Vector3D dir)
        {
            if (_selectedSensor == null) return;
            // The move is dir × _sensorMoveStep, so a non-unit dir scales the move with it.
            Point3D newPt = _selectedSensor.Center + dir * _sensorMoveStep;
            _selectedSensor.Center = newPt;
            RegistrarAcao("Sensor", "Movido");
        }

        /// <summary>
        /// Moves the selected sensor to _planeOrigin. That is the last plane defined or loaded, not
        /// necessarily the sensor's linked plane.
        /// </summary>
        private void ResetSensor()
        {
            if (_selectedSensor == null) return;
            _selectedSensor.Center = _planeOrigin;
            RegistrarAcao("Sensor", "Sensor resetado para origem do plano");
        }

        /// <summary>
        /// Lets the user type a new sensor position in a modal dialog, then snaps it onto the plane
        /// held in the shared plane fields.
        /// </summary>
        private void AbrirEditorSensor()
        {
            if (_selectedSensor == null) return;

            var pos = _selectedSensor.Center;
            // The dialog starts with the sensor's current coordinates.
            var w = new EditPlanePositionWindow(pos.X, pos.Y, pos.Z);
            w.Owner = this;
            w.ShowDialog();
            // Closing without confirming leaves the sensor where it was.
            if (!w.Confirmed) return;

            var newPos = new Point3D(w.PositionX, w.PositionY, w.PositionZ);
            // Garantir que fique no plano
            newPos = ProjectToPlane(newPos, _planeOrigin, _planeNormal);
            // The position is the typed point projected onto the plane through _planeOrigin with
            // normal _planeNormal, so the typed value may move along that normal.
            _selectedSensor.Center = newPos;
            RegistrarAcao("Sensor", "Sensor movido manualmente");
        }

        // ────────────────────────────────────────────────────────
        //  C R I A R   S E N S O R
        //  Clique no STL/Plano → sensor nasce na posicao do clique
        // ────────────────────────────────────────────────────────
        private void CriarSensorNoHit(Point3D hit, HelixToolkit.Wpf.Viewport3DHelper.HitResult hitResult)
        {
            // A sensor is always created linked to the selected plane, so creation stops and exits
            // sensor mode when none is selected.
            if (_selectedPlaneMesh == null)
            {
                _isNewSensorMode = false;
                MessageBox.Show("Selecione um plano no TreeView antes de criar um sensor.");
                return;
            }
            // Stops silently when the selected plane has no components entry. Sensor mode stays on
            // in that case.
            if (!_planeComponents.TryGetValue(_selectedPlaneMesh, out PlaneComponents plane))
                return;

            // The sphere is placed at the snapped point, not the raw hit.
            Point3D snappedHit = AplicarSnap(hit);

            var sphere = new HelixToolkit.Wpf.SphereVisual3D();
            sphere.Center = snappedHit;
            // Same default size as loaded sensors with no saved radius.
            sphere.Radius = CalcRadius() * 0.8;
            sphere.Material = HelixToolkit.Wpf.Materials.Red;
            viewport.Children.Add(sphere);
            // Appending puts the new sensor last, so _sensorMarkers.Count below is its 1-based
            // number.
            _sensorMarkers.Add(sphere);

            // Gerar ID unico para o sensor
            _sensorIds[sphere] = GenerateUniqueId();

            // Vincular o sensor ao plano atual
            _sensorLinkedPlane[sphere] = _selectedPlaneMesh;

            // Vincular ao STL clicado
            int stlIdx = FindStlIndexFromHit(hitResult);
            // A negative index means the hit matched no STL model, so no STL link is stored.
            if (stlIdx >= 0)
            {
                _sensorLinkedStl[sphere] = stlIdx;
                // Logs the model's name, or its file name when the name is null.
                RegistrarAcao("Sensor", $"Sensor {_sensorMarkers.Count} vinculado ao STL: {_stlModels[stlIdx].Name ?? System.IO.Path.GetFileName(_stlModels[stlIdx].FilePath)}");
            }
            else
            {
                RegistrarAcao("Sensor", $"Sensor {_sensorMarkers.Count}");
            }

            // The sphere is captured in a local so the undo lambda removes this exact sensor.
            HelixToolkit.Wpf.SphereVisual3D sensorRef = sphere; // capturar referencia para undo
            // Undo removes the sensor and rebuilds the tree so it disappears from the list.
            PushUndo("Criar Sensor", () => { RemoverSensor(sensorRef); PopulateDesignTree(); });
            // Creation is one-shot: the mode is cleared, so the next click does not add another
            // sensor.
            _isNewSensorMode = false;
            // Clears the snap marker left by the placement.
            LimparSnapIndicator();
            // Rebuilds the tree so the new sensor appears in the list.
            PopulateDesignTree();
        }
    }
}

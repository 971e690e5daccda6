/*
 * Builds the Planos, Vinculos, Esboco and Padroes sections of the design tree, and handles
 * selection and clicks on that tree and on the actions tree. Each node that stands for a model
 * object stores that object in its Tag, and the handlers branch on the Tag's type, mostly checking
 * that the object is still in the window's collections before they act. Sensor distance nodes find
 * their plane by explicit link first, then through an STL link chain, then by picking the nearest
 * eligible plane. Tree expansion is saved as a list of expanded keys and restored by turning that
 * list back into a key-to-true map.
 */
using FluentIcons.Common;
using FluentIcons.Wpf;
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using MenuItem = System.Windows.Controls.MenuItem;
using Orientation = System.Windows.Controls.Orientation;
using Quaternion = System.Windows.Media.Media3D.Quaternion;
using Control = System.Windows.Controls.Control;
using Panel = System.Windows.Controls.Panel;
using Size = System.Windows.Size;
using Point = System.Windows.Point;

namespace _ELLENO
{
    public partial class MainWindow
    {
        /// <summary>
        /// Appends at most one info line to a sensor node: the perpendicular distance from the
        /// sensor centre to the plane found by ObterPlanoVinculadoAoSensor. Nothing is added when
        /// no plane is found or the plane has no PlaneComponents entry. The index may be -1 when
        /// the plane is not in _planeMeshes, and it is passed to GetPlaneDisplayName unchanged.
        /// </summary>
        private void AdicionarNodosDistanciaPlanos(TreeViewItem sensorNode, SphereVisual3D sensor)
        {
            ModelVisual3D linkedPlane = ObterPlanoVinculadoAoSensor(sensor);
            if (linkedPlane == null)
                return;

            if (!_planeComponents.TryGetValue(linkedPlane, out PlaneComponents comp))
                return;

            int idx = _planeMeshes.IndexOf(linkedPlane);
            // Example: origin (0,0,0), normal (0,0,1), sensor at (1,2,5) gives v = (1,2,5), dot =
            // 5, so the line reads "Dist. <plane>: 5".
            double dist = CalcularDistanciaPerpendicularAoPlano(sensor.Center, comp.Origin, comp.Normal);
            string planoNome = GetPlaneDisplayName(idx);

            sensorNode.Items.Add(CriarNodoInfo($"Dist. {planoNome}: {dist:0.######}"));
        }

        /// <summary>
        /// Resolves a sensor's plane in a fixed order: explicit sensor link, then the plane whose
        /// link covers the sensor's STL, then the nearest non-system plane. The last step returns
        /// null only when no plane qualifies.
        /// </summary>
        private ModelVisual3D ObterPlanoVinculadoAoSensor(SphereVisual3D sensor)
        {
            // An explicit link is used only if the plane still has components, so a link to a
            // removed plane falls through to the next rule rather than being returned.
            if (_sensorLinkedPlane.TryGetValue(sensor, out ModelVisual3D linkedPlane)
                && linkedPlane != null
                && _planeComponents.ContainsKey(linkedPlane))
            {
                return linkedPlane;
            }

            ModelVisual3D fromStlChain = ObterPlanoViaCadeiaStl(sensor);
            if (fromStlChain != null)
                return fromStlChain;

            return ObterPlanoMaisProximo(sensor);
        }

        /// <summary>
        /// Follows sensor → STL index → PlaneLink. A missing or negative STL index returns null.
        /// When several links list the same index, the first in _linkedPlanes order wins. The
        /// returned PlaneMesh is not checked against _planeComponents here; the caller does that.
        /// </summary>
        private ModelVisual3D ObterPlanoViaCadeiaStl(SphereVisual3D sensor)
        {
            if (!_sensorLinkedStl.TryGetValue(sensor, out int stlIndex) || stlIndex < 0)
                return null;

            for (int i = 0; i < _linkedPlanes.Count; i++)
            {
                PlaneLink link = _linkedPlanes[i];
                if (link.LinkedStlIndices != null && link.LinkedStlIndices.Contains(stlIndex))
                    return link.PlaneMesh;
            }

            return null;
        }

        /// <summary>
        /// Linear scan for the smallest perpendicular distance. Because the comparison is strict,
        /// the earlier plane in _planeMeshes keeps a tie.
        /// </summary>
        private ModelVisual3D ObterPlanoMaisProximo(SphereVisual3D sensor)
        {
            ModelVisual3D best = null;
            double minDist = double.MaxValue;

            for (int i = 0; i < _planeMeshes.Count; i++)
            {
                if (!_planeComponents.TryGetValue(_planeMeshes[i], out PlaneComponents comp))
                    continue;

                // Planes flagged as system planes and the first three list positions are never
                // candidates, whatever their flag.
                if (comp.IsSystemPlane || i < 3)
                    continue;

                double dist = CalcularDistanciaPerpendicularAoPlano(sensor.Center, comp.Origin, comp.Normal);
                if (dist < minDist)
                {
                    minDist = dist;
                    best = _planeMeshes[i];
                }
            }

            return best;
        }

        /// <summary>
        /// Returns |(ponto − origem) · normal|. This equals the geometric distance only when the
        /// normal has unit length. With normal (0,0,2) and a point 5 units above the origin the
        /// result is 10.
        /// </summary>
        private double CalcularDistanciaPerpendicularAoPlano(Point3D ponto, Point3D planoOrigem, Vector3D planoNormal)
        {
            Vector3D v = ponto - planoOrigem;
            return Math.Abs(Vector3D.DotProduct(v, planoNormal));
        }

        /// <summary>
        /// Builds the Planos section with one node per entry of _planeMeshes, in list order. Each
        /// node's Tag holds the plane mesh so the selection and context-menu handlers can find it.
        /// </summary>
        private TreeViewItem CriarNodoPlanosTree()
        {
            TreeViewItem node = new TreeViewItem
            {
                Header = CriarHeaderComIcone("Planos", Symbol.BorderAll)
            };

            if (_planeMeshes.Count == 0)
            {
                node.Items.Add(CriarNodoVazio("(Nenhum plano)"));
            }
            else
            {
                for (int i = 0; i < _planeMeshes.Count; i++)
                {
                    ModelVisual3D plane = _planeMeshes[i];
                    // comp can stay null here. The plane node is still created, but it only shows
                    // a header and gets no info children.
                    _planeComponents.TryGetValue(plane, out PlaneComponents comp);
                    string name = GetPlaneDisplayName(i);

                    TreeViewItem planeNode = new TreeViewItem
                    {
                        Tag = plane
                    };

                    // A plane counts as hidden when the visual root is missing or the plane is not
                    // one of its children, and its text is then grey.
                    bool planoOculto = _planeVisualRoot == null || !_planeVisualRoot.Children.Contains(plane);
                    planeNode.Foreground = planoOculto ? Brushes.Gray : Brushes.Black;

                    // Linked colouring is applied after the hidden check, so a linked plane shows
                    // green even when it is hidden.
                    if (IsPlaneLinked(plane))
                    {
                        name += " [V]";
                        planeNode.Foreground = Brushes.Green;
                    }
                    planeNode.Header = name;

                    if (comp != null)
                    {
                        string originText = $"Origem: X={comp.Origin.X:0.###} | Y={comp.Origin.Y:0.###} | Z={comp.Origin.Z:0.###}";
                        string normalText = $"Normal: X={comp.Normal.X:0.###} | Y={comp.Normal.Y:0.###} | Z={comp.Normal.Z:0.###}";
                        // Each size is the sum of the two half-extents around the origin. HalfUPos
                        // 3 and HalfUNeg 2 display as U=5.
                        string sizeText = $"Tamanho: U={comp.HalfUPos + comp.HalfUNeg:0.###} | V={comp.HalfVPos + comp.HalfVNeg:0.###}";

                        planeNode.Items.Add(CriarNodoInfo(originText));
                        planeNode.Items.Add(CriarNodoInfo(normalText));
                        planeNode.Items.Add(CriarNodoInfo(sizeText));

                        // Rotation and inclination lines appear only when at least one of their
                        // three components is non-zero, so an unrotated plane shows three info
                        // lines.
                        if (comp.RotationX != 0 || comp.RotationY != 0 || comp.RotationZ != 0)
                        {
                            string rotText = $"Rotacao: X={comp.RotationX:0.##} | Y={comp.RotationY:0.##} | Z={comp.RotationZ:0.##}";
                            planeNode.Items.Add(CriarNodoInfo(rotText));
                        }

                        if (comp.InclinationX != 0 || comp.InclinationY != 0 || comp.InclinationZ != 0)
                        {
                            string incText = $"Inclinacao: X={comp.InclinationX:0.##} | Y={comp.InclinationY:0.##} | Z={comp.InclinationZ:0.##}";
                            planeNode.Items.Add(CriarNodoInfo(incText));
                        }
                    }

                    // Only system planes get hover handlers. Hovering shows a temporary preview of
                    // the plane, and leaving removes it.
                    if (IsSystemPlane(plane))
                    {
                        ModelVisual3D planeMeshCapture = plane;
                        planeNode.MouseEnter += (s, e) =>
                        {
                            // No preview is shown for a plane that is already visible.
                            if (!IsPlaneVisible(planeMeshCapture))
                                MostrarPlanoHoverPreview(planeMeshCapture);
                        };
                        planeNode.MouseLeave += (s, e) =>
                        {
                            // The preview is hidden only if it still belongs to this plane.
                            // Leaving one node therefore does not clear a preview started by
                            // another.
                            if (_hoverPreviewPlaneMesh == planeMeshCapture)
                                OcultarPlanoHoverPreview();
                        };
                    }

                    node.Items.Add(planeNode);
                }
            }

            return node;
        }

        /// <summary>
        /// Builds the Vinculos section from three sources in this order: plane–STL links, sketches
        /// with a linked plane, and sensors with an explicit linked plane.
        /// </summary>
        private TreeViewItem CriarNodoVinculosTree()
        {
            TreeViewItem node = new TreeViewItem
            {
                Header = CriarHeaderComIcone("Vinculos", Symbol.Link)
            };

            // Set by any of the three sources so the "(Nenhum vinculo)" placeholder appears only
            // when all three add nothing.
            bool hasVinculos = false;

            if (_linkedPlanes.Count > 0)
            {
                hasVinculos = true;

                for (int i = 0; i < _linkedPlanes.Count; i++)
                {
                    PlaneLink link = _linkedPlanes[i];

                    TreeViewItem vinculo = new TreeViewItem
                    {
                        Header = link.Name ?? $"Vinculo {i + 1}",
                        Tag = link,
                        Foreground = Brushes.Green
                    };
                    // IndexOf gives -1 when the link's plane is no longer in _planeMeshes, and
                    // that value goes to GetPlaneDisplayName as is.
                    int planeIndex = _planeMeshes.IndexOf(link.PlaneMesh);
                    string planeName = GetPlaneDisplayName(planeIndex);

                    vinculo.Items.Add(CriarNodoInfo($"Plano: {planeName}"));
                    // Origin and normal come from the values stored on the link, not from the
                    // plane's current components, so they can differ from the Planos section.
                    vinculo.Items.Add(CriarNodoInfo($"Origem: X={link.LastOrigin.X:0.###} | Y={link.LastOrigin.Y:0.###} | Z={link.LastOrigin.Z:0.###}"));
                    vinculo.Items.Add(CriarNodoInfo($"Normal: X={link.LastNormal.X:0.###} | Y={link.LastNormal.Y:0.###} | Z={link.LastNormal.Z:0.###}"));

                    if (link.LinkedStlIndices != null && link.LinkedStlIndices.Count > 0)
                    {
                        TreeViewItem stlGroup = new TreeViewItem
                        {
                            Header = $"STLs vinculados ({link.LinkedStlIndices.Count})",
                            Foreground = Brushes.DarkGreen,
                            IsExpanded = true
                        };

                        foreach (int idx in link.LinkedStlIndices)
                        {
                            // Out-of-range indices are skipped, but the group header still counts
                            // them. Indices {0, 5} with three models show "(2)" with a single
                            // child.
                            if (idx >= 0 && idx < _stlModels.Count)
                            {
                                // Falls back to the file name when the model has no Name.
                                string stlName = _stlModels[idx].Name ?? System.IO.Path.GetFileName(_stlModels[idx].FilePath);
                                stlGroup.Items.Add(CriarNodoInfo(stlName));
                            }
                        }

                        vinculo.Items.Add(stlGroup);
                    }

                    node.Items.Add(vinculo);
                }
            }

            // Each sketch bound to a plane adds one node, whether or not plane–STL links exist.
            for (int i = 0; i < _sketches.Count; i++)
            {
                SketchEntry sketch = _sketches[i];
                if (sketch.LinkedPlane != null)
                {
                    hasVinculos = true;
                    int planeIndex = _planeMeshes.IndexOf(sketch.LinkedPlane);
                    string planeName = GetPlaneDisplayName(planeIndex);
                    string sketchName = sketch.Name ?? $"Esboco {i + 1}";

                    TreeViewItem vinculo = new TreeViewItem
                    {
                        Header = $"{planeName} ↔ {sketchName}",
                        Tag = new SketchPlaneVinculoTag { Sketch = sketch },
                        Foreground = Brushes.Green
                    };

                    vinculo.Items.Add(CriarNodoInfo($"Plano: {planeName}"));
                    vinculo.Items.Add(CriarNodoInfo($"Esboco: {sketchName}"));

                    if (_planeComponents.TryGetValue(sketch.LinkedPlane, out PlaneComponents comp))
                    {
                        vinculo.Items.Add(CriarNodoInfo($"Origem: X={comp.Origin.X:0.###} | Y={comp.Origin.Y:0.###} | Z={comp.Origin.Z:0.###}"));
                        vinculo.Items.Add(CriarNodoInfo($"Normal: X={comp.Normal.X:0.###} | Y={comp.Normal.Y:0.###} | Z={comp.Normal.Z:0.###}"));
                    }

                    node.Items.Add(vinculo);
                }
            }

            for (int i = 0; i < _sensorMarkers.Count; i++)
            {
                SphereVisual3D sensor = _sensorMarkers[i];
                // Only explicit sensor links are listed. The STL-chain and nearest-plane fallbacks
                // used for distance nodes are not applied here.
                if (_sensorLinkedPlane.TryGetValue(sensor, out ModelVisual3D linkedPlane) && linkedPlane != null)
                {
                    // A link to a plane without components is skipped and does not count toward
                    // hasVinculos.
                    if (!_planeComponents.ContainsKey(linkedPlane))
                        continue;

                    hasVinculos = true;
                    int planeIndex = _planeMeshes.IndexOf(linkedPlane);
                    string planeName = GetPlaneDisplayName(planeIndex);
                    string sensorName = GetSensorDisplayName(sensor);

                    TreeViewItem vinculo = new TreeViewItem
                    {
                        Header = $"{planeName} ↔ {sensorName}",
                        Tag = new SensorPlaneVinculoTag { Sensor = sensor },
                        Foreground = Brushes.Green
                    };

                    vinculo.Items.Add(CriarNodoInfo($"Plano: {planeName}"));
                    vinculo.Items.Add(CriarNodoInfo($"Sensor: {sensorName}"));
                    vinculo.Items.Add(CriarNodoInfo($"Pos: X={sensor.Center.X:0.###} | Y={sensor.Center.Y:0.###} | Z={sensor.Center.Z:0.###}"));

                    if (_planeComponents.TryGetValue(linkedPlane, out PlaneComponents comp))
                    {
                        double dist = CalcularDistanciaPerpendicularAoPlano(sensor.Center, comp.Origin, comp.Normal);
                        vinculo.Items.Add(CriarNodoInfo($"Dist. perpendicular: {dist:0.######}"));
                    }

                    node.Items.Add(vinculo);
                }
            }

            if (!hasVinculos)
            {
                node.Items.Add(CriarNodoVazio("(Nenhum vinculo)"));
            }

            return node;
        }

        /// <summary>
        /// Builds the Esboco section. Each sketch node is expanded and lists its geometries with
        /// type-specific detail lines.
        /// </summary>
        private TreeViewItem CriarNodoEsbocosTree()
        {
            TreeViewItem node = new TreeViewItem
            {
                Header = CriarHeaderComIcone("Esboco", Symbol.Draw)
            };

            if (_sketches.Count == 0)
            {
                node.Items.Add(CriarNodoVazio("(Nenhum esboco)"));
            }
            else
            {
                for (int i = 0; i < _sketches.Count; i++)
                {
                    SketchEntry sk = _sketches[i];
                    bool isActive = (_activeSketch == sk);
                    string displayName = sk.Name ?? $"Esboco {i + 1}";
                    // The active sketch is marked with " *" and a linked one with " [V]"; an
                    // active linked sketch gets both, in that order.
                    if (isActive) displayName += " *";
                    bool isLinked = sk.LinkedPlane != null;
                    if (isLinked) displayName += " [V]";

                    TreeViewItem skNode = new TreeViewItem
                    {
                        Header = displayName,
                        Tag = sk,
                        Foreground = sk.IsVisible ? (isLinked ? Brushes.Green : isActive ? Brushes.DarkBlue : Brushes.Black) : Brushes.Gray,
                        IsExpanded = true
                    };

                    if (isLinked)
                    {
                        int planeIdx = _planeMeshes.IndexOf(sk.LinkedPlane);
                        string planeName = GetPlaneDisplayName(planeIdx);
                        skNode.Items.Add(CriarNodoInfo($"Plano: {planeName}"));
                    }

                    if (sk.Geometries.Count == 0)
                    {
                        skNode.Items.Add(CriarNodoVazio("(Nenhuma geometria)"));
                    }
                    else
                    {
                        for (int j = 0; j < sk.Geometries.Count; j++)
                        {
                            SketchGeometryEntry geo = sk.Geometries[j];
                            TreeViewItem geoNode = new TreeViewItem
                            {
                                Header = geo.Name ?? $"Geometria {j + 1}",
                                Tag = geo,
                                Foreground = geo.IsVisible ? Brushes.Black : Brushes.Gray
                            };

                            if (!string.IsNullOrEmpty(geo.Type))
                            {
                                geoNode.Items.Add(CriarNodoInfo($"Tipo: {geo.Type}"));
                            }

                            // Type strings are compared exactly. Any other non-empty type gets
                            // only its "Tipo" line.
                            if (geo.Type == "Circunferencia")
                            {
                                geoNode.Items.Add(CriarNodoInfo($"Centro: X={geo.Center.X:0.###} | Y={geo.Center.Y:0.###} | Z={geo.Center.Z:0.###}"));
                                geoNode.Items.Add(CriarNodoInfo($"Raio: {geo.Radius:0.######}"));
                                geoNode.Items.Add(CriarNodoInfo($"Diametro: {(geo.Radius * 2.0):0.######}"));
                            }

                            if (geo.Type == "Linha")
                            {
                                geoNode.Items.Add(CriarNodoInfo($"P1: X={geo.EdgeP1.X:0.###} | Y={geo.EdgeP1.Y:0.###} | Z={geo.EdgeP1.Z:0.###}"));
                                geoNode.Items.Add(CriarNodoInfo($"P2: X={geo.EdgeP2.X:0.###} | Y={geo.EdgeP2.Y:0.###} | Z={geo.EdgeP2.Z:0.###}"));
                                // Length is the distance between the two endpoints. P1 (0,0,0) and
                                // P2 (3,4,0) give 5.
                                geoNode.Items.Add(CriarNodoInfo($"Comprimento: {(geo.EdgeP2 - geo.EdgeP1).Length:0.######}"));
                            }

                            if (geo.Type == "Ponto")
                            {
                                geoNode.Items.Add(CriarNodoInfo($"Pos: X={geo.Center.X:0.###} | Y={geo.Center.Y:0.###} | Z={geo.Center.Z:0.###}"));
                            }

                            skNode.Items.Add(geoNode);
                        }
                    }

                    node.Items.Add(skNode);
                }
            }

            return node;
        }

        /// <summary>
        /// Builds the Padroes section. Each circular pattern shows its parameters and a collapsed
        /// group with one node per instance.
        /// </summary>
        private TreeViewItem CriarNodoPadroesCircularesTree()
        {
            TreeViewItem rootNode = new TreeViewItem
            {
                Header = CriarHeaderComIcone("Padroes", Symbol.Target)
            };

            if (_circularPatterns.Count == 0)
            {
                rootNode.Items.Add(CriarNodoVazio("(Nenhum padrao)"));
            }
            else
            {
                for (int i = 0; i < _circularPatterns.Count; i++)
                {
                    CircularPatternEntry pattern = _circularPatterns[i];
                    TreeViewItem patternNode = new TreeViewItem
                    {
                        Header = pattern.Name ?? $"Padrao {i + 1}",
                        Tag = pattern,
                        Foreground = pattern.IsVisible ? Brushes.Black : Brushes.Gray,
                        IsExpanded = true
                    };

                    patternNode.Items.Add(CriarNodoInfo($"Centro: X={pattern.Center.X:0.###} | Y={pattern.Center.Y:0.###} | Z={pattern.Center.Z:0.###}"));
                    patternNode.Items.Add(CriarNodoInfo($"Raio: {pattern.Radius:0.######}"));
                    patternNode.Items.Add(CriarNodoInfo($"Eixo: X={pattern.Axis.X:0.###} | Y={pattern.Axis.Y:0.###} | Z={pattern.Axis.Z:0.###}"));
                    // Total angle, start angle and instance count are shown on one line. Qtd is
                    // the pattern's own setting, not a count of the Instances list.
                    patternNode.Items.Add(CriarNodoInfo($"Angulo: {pattern.AnguloTotal:0.##} | Inicial: {pattern.AnguloInicial:0.##} | Qtd: {pattern.Quantidade}"));

                    TreeViewItem instGroupNode = new TreeViewItem
                    {
                        Header = "Instancias",
                        IsExpanded = false
                    };

                    for (int j = 0; j < pattern.Instances.Count; j++)
                    {
                        CircularPatternInstance inst = pattern.Instances[j];
                        // The header uses the instance's own InstanceIndex and angle, not its
                        // position in the list.
                        string instHeader = $"#{inst.InstanceIndex} ({inst.Angle:0.##})";
                        if (inst.IsIgnored)
                        {
                            instHeader += " [Ignorada]";
                        }

                        TreeViewItem instNode = new TreeViewItem
                        {
                            Header = instHeader,
                            Foreground = inst.IsIgnored ? Brushes.Gray : Brushes.Black
                        };

                        // Ignored instances are greyed out, tagged "[Ignorada]", and get no STL
                        // count line.
                        if (!inst.IsIgnored)
                        {
                            instNode.Items.Add(CriarNodoInfo($"STLs: {inst.ClonedStls.Count}"));
                        }

                        instGroupNode.Items.Add(instNode);
                    }

                    patternNode.Items.Add(instGroupNode);
                    rootNode.Items.Add(patternNode);
                }
            }

            return rootNode;
        }

        /// <summary>
        /// Grey placeholder for an empty section. It has no Tag, so the handlers treat it like any
        /// other unknown node.
        /// </summary>
        private TreeViewItem CriarNodoVazio(string texto)
        {
            return new TreeViewItem
            {
                Header = texto,
                Foreground = Brushes.Gray
            };
        }

        /// <summary>
        /// Read-only detail line. It is disabled, so it cannot be focused or selected and does not
        /// reach the selection handler.
        /// </summary>
        private TreeViewItem CriarNodoInfo(string texto)
        {
            TreeViewItem node = new TreeViewItem
            {
                Header = texto,
                Foreground = Brushes.DarkGray,
                IsEnabled = false
            };

            return node;
        }

        /// <summary>
        /// Updates the scene after a tree selection. The hover preview and any previous plane or
        /// STL highlight are cleared first, then the new Tag decides which selection, if any, is
        /// set.
        /// </summary>
        private void treeDesign_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var selectedItem = treeDesign.SelectedItem as TreeViewItem;
            if (selectedItem == null) return;

            // Limpar estado de hover/preview antes de mudar seleção
            OcultarPlanoHoverPreview();

            // Limpar highlight anterior
            if (_selectedPlaneMesh != null)
            {
                // The old highlight is removed before the branches below so that at most one plane
                // or STL stays highlighted.
                SetPlaneHighlight(_selectedPlaneMesh, false);
            }
            if (_selectedStlEntry != null)
            {
                SetStlHighlight(_selectedStlEntry, false);
            }

            // Verificar se o item selecionado é um plano
            if (selectedItem.Tag is ModelVisual3D plane && _planeComponents.ContainsKey(plane))
            {
                // Selecting a plane clears the STL selection, so only one of the two is selected
                // at a time.
                _selectedPlaneMesh = plane;
                _selectedStlEntry = null;
                SetPlaneHighlight(_selectedPlaneMesh, true);

                RegistrarAcao("Plano", "Plano selecionado");
                return;
            }

            // Verificar se o item selecionado é um STL
            if (selectedItem.Tag is StlModelEntry entry && _stlModels.Contains(entry))
            {
                _selectedStlEntry = entry;
                _selectedPlaneMesh = null;
                SetStlHighlight(_selectedStlEntry, true);

                RegistrarAcao("STL", $"{entry.Name} selecionado");
                return;
            }

            // Verificar se o item selecionado é um Esboco (não geometria)
            if (selectedItem.Tag is SketchEntry sketch && _sketches.Contains(sketch))
            {
                // Makes the clicked sketch active and rebuilds the whole tree so the " *" marker
                // moves to it.
                _activeSketch = sketch;
                _selectedPlaneMesh = null;
                _selectedStlEntry = null;
                RegistrarAcao("Esboco", $"{sketch.Name} ativo");
                PopulateDesignTree();
                return;
            }

            // Verificar se o item selecionado é uma geometria de esboco
            if (selectedItem.Tag is SketchGeometryEntry geo)
            {
                // A geometry node activates its parent sketch without rebuilding the tree. A
                // geometry found in no sketch falls through to the clearing below.
                SketchEntry parentSk = EncontrarEsbocoDaGeometria(geo);
                if (parentSk != null)
                {
                    _activeSketch = parentSk;
                    _selectedPlaneMesh = null;
                    _selectedStlEntry = null;
                    return;
                }
            }

            // Any other tag, such as a sensor, a link or a placeholder, leaves both plane and STL
            // unselected. Their highlights were already removed above.
            _selectedPlaneMesh = null;
            _selectedStlEntry = null;
        }

        private void treeDesign_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Permite selecionar um item mesmo quando o TreeView não está focado
            TreeViewItem item = FindTreeViewItemAtPosition(e);
            if (item != null)
            {
                item.IsSelected = true;
                item.Focus();
            }
        }

        /// <summary>
        /// Selects the item under the cursor, then opens the context menu that matches its Tag.
        /// e.Handled is set only when a menu is opened, so clicks on other nodes keep the default
        /// behaviour.
        /// </summary>
        private void treeDesign_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Garante que o item clicado fique selecionado antes de exibir o menu
            TreeViewItem item = FindTreeViewItemAtPosition(e);
            if (item != null) { item.IsSelected = true; item.Focus(); }

            // A click on empty space or outside any item does nothing.
            if (item == null) return;

            if (item.Tag is ModelVisual3D plane && _planeComponents.ContainsKey(plane))
            {
                MostrarContextMenuPlano(plane, e);
                e.Handled = true;
                return;
            }

            if (item.Tag is PlaneLink link)
            {
                MostrarContextMenuVinculo(link, item, e);
                e.Handled = true;
                return;
            }

            if (item.Tag is StlModelEntry entry && _stlModels.Contains(entry))
            {
                MostrarContextMenuSTL(entry);
                e.Handled = true;
                return;
            }

            // A sensor is also selected in the scene before its menu opens.
            if (item.Tag is SphereVisual3D sensor && _sensorMarkers.Contains(sensor))
            {
                SelecionarSensor(sensor);
                MostrarContextMenuSensor(sensor);
                e.Handled = true;
                return;
            }

            if (item.Tag is SketchEntry skEntry && _sketches.Contains(skEntry))
            {
                MostrarContextMenuEsboco(skEntry);
                e.Handled = true;
                return;
            }

            // Link nodes carry wrapper tags, so these checks must stay separate from the bare
            // SketchEntry and SphereVisual3D checks above.
            if (item.Tag is SketchPlaneVinculoTag sketchPlaneTag && sketchPlaneTag.Sketch != null)
            {
                MostrarContextMenuVinculoEsboco(sketchPlaneTag.Sketch);
                e.Handled = true;
                return;
            }

            if (item.Tag is SensorPlaneVinculoTag sensorPlaneTag && sensorPlaneTag.Sensor != null)
            {
                MostrarContextMenuVinculoSensor(sensorPlaneTag.Sensor);
                e.Handled = true;
                return;
            }

            if (item.Tag is CircularPatternEntry patternEntry && _circularPatterns.Contains(patternEntry))
            {
                MostrarContextMenuPadraoCircular(patternEntry);
                e.Handled = true;
                return;
            }

            // A geometry gets a menu only when a sketch containing it is found, because the menu
            // needs the parent sketch.
            if (item.Tag is SketchGeometryEntry geo)
            {
                SketchEntry parentSk = EncontrarEsbocoDaGeometria(geo);
                if (parentSk != null)
                {
                    MostrarContextMenuGeometria(parentSk, geo);
                    e.Handled = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Hit-tests at the click point, then walks up the visual tree until it reaches a
        /// TreeViewItem. Returns null when the point hits no item.
        /// </summary>
        private TreeViewItem FindTreeViewItemAtPosition(MouseButtonEventArgs e)
        {
            // Usa hit test para converter coordenadas do TreeView → TreeViewItem diretamente.
            DependencyObject element = treeDesign.InputHitTest(e.GetPosition(treeDesign)) as DependencyObject;
            while (element != null && !(element is TreeViewItem))
                element = VisualTreeHelper.GetParent(element);
            return element as TreeViewItem;
        }

        /// <summary>
        /// Linear search through the sketches. The first sketch whose Geometries list contains the
        /// entry is returned, and null is returned for null input.
        /// </summary>
        private SketchEntry EncontrarEsbocoDaGeometria(SketchGeometryEntry geo)
        {
            if (geo == null) return null;
            for (int i = 0; i < _sketches.Count; i++)
            {
                if (_sketches[i].Geometries.Contains(geo))
                    return _sketches[i];
            }
            return null;
        }

        /// <summary>
        /// Records which tree nodes are expanded for saving with the project. The helper fills a
        /// key-to-state map starting from the root items with an empty prefix.
        /// </summary>
        private ProjectSerializer.TreeStateData CapturarEstadoArvoreParaProjeto()
        {
            var data = new ProjectSerializer.TreeStateData();
            // If the tree does not exist yet, an empty TreeStateData is returned rather than null.
            if (treeDesign == null) return data;

            var states = new Dictionary<string, bool>();
            CapturarEstadoExpansao(treeDesign.Items, "", states);

            // Adiciona apenas os expandidos ao resultado final
            foreach (var kvp in states)
            {
                // Only expanded keys are stored. Collapsed nodes are left out, so restoring cannot
                // collapse anything.
                if (kvp.Value)
                    data.ExpandedKeys.Add(kvp.Key);
            }

            return data;
        }

        /// <summary>
        /// Expands the nodes whose keys were saved. Keys are matched by the restore helper,
        /// starting from the root items with the same empty prefix used at capture.
        /// </summary>
        private void RestaurarEstadoArvoreDoProjeto(ProjectSerializer.TreeStateData treeState)
        {
            if (treeDesign == null || treeState == null || treeState.ExpandedKeys == null)
                return;

            // An empty key list leaves the current expansion untouched instead of collapsing
            // nodes.
            if (treeState.ExpandedKeys.Count == 0)
                return;

            // Converte expandidos para Dictionary<string, bool> (expandido = true)
            var states = new Dictionary<string, bool>();
            foreach (var key in treeState.ExpandedKeys)
            {
                // Repeated keys merge into one entry.
                states[key] = true;
            }

            RestaurarEstadoExpansao(treeDesign.Items, "", states);
        }

        /// <summary>
        /// Selects a sensor when an action entry that names it is clicked. Example: header "[x]
        /// Sensor 3 movido" is split at the first "] " into "Sensor 3 movido"; its second word "3"
        /// becomes index 2 in _sensorMarkers.
        /// </summary>
        private void treeAcoes_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var selectedItem = treeAcoes.SelectedItem as TreeViewItem;
            if (selectedItem == null) return;

            // Headers without "] " are used whole. Non-string headers give null and are ignored.
            string header = (selectedItem.Header as string)?.Split(new[] { "] " }, 2, StringSplitOptions.None).Last();
            if (header == null || !header.StartsWith("Sensor ")) return;

            string[] parts = header.Split(' ');
            if (parts.Length < 2) return;

            if (!int.TryParse(parts[1], out int sensorNumber)) return;

            // Sensor numbers in headers are 1-based. Numbers of 0 or below, or past the end of the
            // list, are ignored.
            int index = sensorNumber - 1;
            if (index < 0 || index >= _sensorMarkers.Count) return;

            SelecionarSensor(_sensorMarkers[index]);
        }
    }
}

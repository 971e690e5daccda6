/*
 * Lets saved Gantt files be read after assembly and type names changed. `Registrar` attaches an
 * `AssemblyResolve` handler that maps the old and current library and application assembly names
 * to the assemblies loaded now. `Binder` supplies a serialization binder that remaps
 * `Fenvilix.GanttChart` types recorded under the `SIA` assembly. Call `Registrar` before
 * deserializing, and pass `Binder` to the formatter.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace Fenvilix.GanttChart
{
    /// <summary>
    /// Compatibilidade de leitura para arquivos salvos antes da renomeação pública
    /// de `GanttChart -> lib` e de `GanttChartExample -> formGantt`.
    /// O formato persiste tipos .NET do GanttChart como `Fenvilix.GanttChart.ArquivoProjetoGantt`.
    /// Tipos desse namespace gravados a partir do assembly `SIA` também são aceitos.
    /// </summary>
    public static class CompatibilidadeArquivosSalvos
    {
        private const string NomeAntigoBiblioteca = "GanttChart";
        private const string NomeAntigoAplicativo = "GanttChartExample";
        private const string NomeBibliotecaAutonoma = "lib";
        private const string NomeAplicativoAutonomo = "formGantt";

        private static bool _registrado = false;

        public static void Registrar()
        {
            // The static flag keeps repeated calls from attaching the same handler more than once.
            if (_registrado) return;
            AppDomain.CurrentDomain.AssemblyResolve += _ResolverAssemblyRenomeado;
            _registrado = true;
        }

        private static Assembly _ResolverAssemblyRenomeado(object sender, ResolveEventArgs args)
        {
            // Only the simple name is compared, so any version, culture or key recorded in the
            // file is ignored.
            string nome = new AssemblyName(args.Name).Name;
            if (nome == NomeAntigoBiblioteca || nome == NomeBibliotecaAutonoma)
            {
                return typeof(ProjectManager).Assembly;
            }
            if (nome == NomeAntigoAplicativo || nome == NomeAplicativoAutonomo)
            {
                return typeof(MyTask).Assembly;
            }
            // Returning null leaves other assembly names to the runtime's normal resolution.
            return null;
        }

        public static SerializationBinder Binder => _binderTiposMigradosDoSia;

        private static readonly SerializationBinder _binderTiposMigradosDoSia =
            new BinderTiposMigradosDoSia();

        private sealed class BinderTiposMigradosDoSia : SerializationBinder
        {
            private const string PrefixoNamespace = "Fenvilix.GanttChart.";
            private const string NomeAssemblyHospedeiro = "SIA";
            private static readonly Regex ArgumentoGenericoDoSia = new Regex(
                @"(?<tipo>Fenvilix\.GanttChart\.[^,\[\]]+),\s*SIA,\s*Version=[^,\]]+,\s*Culture=[^,\]]+,\s*PublicKeyToken=[^,\]]+",
                RegexOptions.Compiled);

            public override Type BindToType(string assemblyName, string typeName)
            {
                // A null result makes the formatter fall back to its default binding, so types
                // that never mention the namespace pass through unchanged.
                if (string.IsNullOrEmpty(typeName) || typeName.IndexOf(PrefixoNamespace, StringComparison.Ordinal) < 0)
                {
                    return null;
                }

                if (_EhAssemblyHospedeiro(assemblyName) && typeName.StartsWith(PrefixoNamespace, StringComparison.Ordinal))
                {
                    return typeof(ProjectManager).Assembly.GetType(typeName, false);
                }

                // This path covers names that only contain the namespace inside, such as a generic
                // collection whose type argument was recorded under `SIA`.
                return _TipoComArgumentosReescritos(assemblyName, typeName);
            }

            private static bool _EhAssemblyHospedeiro(string assemblyName)
            {
                if (string.IsNullOrEmpty(assemblyName)) return false;
                return new AssemblyName(assemblyName).Name == NomeAssemblyHospedeiro;
            }

            private static Type _TipoComArgumentosReescritos(string assemblyName, string typeName)
            {
                string nomeReescrito = ArgumentoGenericoDoSia.Replace(
                    typeName,
                    "${tipo}, " + typeof(ProjectManager).Assembly.FullName);
                // An unchanged name means no `SIA` argument matched, so default binding is used.
                if (nomeReescrito == typeName) return null;
                // The outer assembly name is appended so the generic definition still resolves
                // from its own assembly.
                return Type.GetType(nomeReescrito + ", " + assemblyName, false);
            }
        }
    }
}

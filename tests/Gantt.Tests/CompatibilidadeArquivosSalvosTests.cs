/*
 * Checks that Gantt files written with BinaryFormatter open through
 * CompatibilidadeArquivosSalvos.Binder. This must hold whether the stored type names carry the
 * assembly name SIA or the current assembly's name. GravarELer serializes a sample from
 * NovoArquivo with the chosen write binder, then deserializes it with the shared binder.
 * AssertMesmoConteudo compares the result field by field. Two further tests check that the binder
 * gives null for a type outside the Gantt types, and that Registrar makes old assembly names load
 * the Gantt assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Fenvilix.GanttChart;
using Xunit;

namespace Gantt.Tests
{
    public class CompatibilidadeArquivosSalvosTests
    {
        /// <summary>Grava como o SIA gravava antes da renomeação: assembly `SIA`, também nos argumentos genéricos.</summary>
        private sealed class GravadorComoSia : SerializationBinder
        {
            /// <summary>
            /// This is the full name written in place of the SIA name, in both the assembly name
            /// and the type name.
            /// </summary>
            private static readonly string AssemblyAtual = typeof(ArquivoProjetoGantt).Assembly.FullName;
            private const string AssemblySia = "SIA, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null";

            public override void BindToName(Type serializedType, out string assemblyName, out string typeName)
            {
                // Replace is also applied to the type name because a generic type's FullName
                // embeds the assembly-qualified names of its type arguments. For example, a List
                // of ColunaGridGantt names the current assembly inside its brackets. Types from
                // other assemblies keep their names unchanged.
                assemblyName = serializedType.Assembly.FullName.Replace(AssemblyAtual, AssemblySia);
                typeName = serializedType.FullName.Replace(AssemblyAtual, AssemblySia);
            }

            /// <summary>
            /// Never used here, since reading goes through CompatibilidadeArquivosSalvos.Binder.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName) => null;
        }

        private static ArquivoProjetoGantt NovoArquivo()
        {
            // CorTarefaBorda is left unset so that the comparison can check it is still null after
            // the round trip.
            var visual = new ConfiguracaoVisualGantt { JanelaLargura = 1024, Zoom = 1.5f, MostrarFolga = true, CorTarefaFundo = 0x336699 };
            visual.Colunas.Add(new ColunaGridGantt { Nome = "Tarefa", Largura = 180, OrdemExibicao = 0 });
            visual.Colunas.Add(new ColunaGridGantt { Nome = "Inicio", Largura = 90, OrdemExibicao = 1 });
            return new ArquivoProjetoGantt { Projeto = new ProjectManager(), Visual = visual };
        }

        private static ArquivoProjetoGantt GravarELer(ArquivoProjetoGantt arquivo, SerializationBinder gravador)
        {
            using (var stream = new MemoryStream())
            {
                // A null binder, as in the second test, writes the current assembly and type
                // names.
                new BinaryFormatter { Binder = gravador }.Serialize(stream, arquivo);
                // Rewinds the stream so that deserialization starts at the first byte written.
                stream.Position = 0;
                return (ArquivoProjetoGantt)new BinaryFormatter { Binder = CompatibilidadeArquivosSalvos.Binder }.Deserialize(stream);
            }
        }

        private static void AssertMesmoConteudo(ArquivoProjetoGantt esperado, ArquivoProjetoGantt lido)
        {
            Assert.NotNull(lido.Projeto);
            Assert.Equal(esperado.Visual.JanelaLargura, lido.Visual.JanelaLargura);
            Assert.Equal(esperado.Visual.Zoom, lido.Visual.Zoom);
            Assert.True(lido.Visual.MostrarFolga);
            Assert.Equal(esperado.Visual.CorTarefaFundo, lido.Visual.CorTarefaFundo);
            Assert.Null(lido.Visual.CorTarefaBorda);
            // ConvertAll keeps list order, so these asserts also check that the columns come back
            // in their original order.
            Assert.Equal(new[] { "Tarefa", "Inicio" }, lido.Visual.Colunas.ConvertAll(c => c.Nome));
            Assert.Equal(new[] { 180, 90 }, lido.Visual.Colunas.ConvertAll(c => c.Largura));
            Assert.Equal(1, lido.Visual.Colunas[1].OrdemExibicao);
        }

        [Fact]
        public void ArquivoGravadoPeloSiaAntesDaRenomeacao_AbreComOBinder()
        {
            var arquivo = NovoArquivo();
            AssertMesmoConteudo(arquivo, GravarELer(arquivo, new GravadorComoSia()));
        }

        [Fact]
        public void ArquivoGravadoComONomeAtual_AbreComOBinder()
        {
            var arquivo = NovoArquivo();
            AssertMesmoConteudo(arquivo, GravarELer(arquivo, null));
        }

        [Fact]
        public void Binder_TipoDeOutroNamespace_DevolveNulo()
        {
            Assert.Null(CompatibilidadeArquivosSalvos.Binder.BindToType("SIA", "SIA.Visual.graficoSensor"));
        }

        [Fact]
        public void Registrar_ResolveOsNomesAntigosDosAssemblies()
        {
            // After Registrar, each old name must load the very assembly that holds
            // ProjectManager. Assert.Same checks identity, not just an equal name.
            CompatibilidadeArquivosSalvos.Registrar();
            Assembly gantt = typeof(ProjectManager).Assembly;
            foreach (string nomeAntigo in new[] { "GanttChart", "lib", "GanttChartExample", "formGantt" })
            {
                Assert.Same(gantt, Assembly.Load(nomeAntigo));
            }
        }
    }
}

/*
 * Saves a ProjectData with one STL model to a fresh temp file through SaveProject, loads it back
 * with LoadProject, and checks that a path ending in a backslash and a name with a space come back
 * unchanged.
 */
using System.IO;
using _ELLENO;
using Xunit;

namespace ELLENO.Tests
{
    /// <summary>
    /// Salvar e abrir projeto (.8simproj) pelo ProjectSerializer, sem WPF.
    /// </summary>
    public class ProjectSerializerTests
    {
        [Fact]
        public void SalvarEAbrir_CaminhoTerminadoEmBarra_MantemOsTextos()
        {
            var project = new ProjectSerializer.ProjectData();
            project.StlModels.Add(new ProjectSerializer.StlModelData { FilePath = @"C:\modelos\", Name = "peca 1" });
            // A random file name plus ProjectExtension gives a new path on each run.
            string arquivo = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ProjectSerializer.ProjectExtension);

            ProjectSerializer.SaveProject(arquivo, project);
            var lido = ProjectSerializer.LoadProject(arquivo);
            File.Delete(arquivo);

            Assert.Equal(@"C:\modelos\", lido.StlModels[0].FilePath);
            Assert.Equal("peca 1", lido.StlModels[0].Name);
        }
    }
}

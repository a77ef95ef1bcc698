using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.StandIn;
using Xunit;

namespace nanoFramework.Tools.VisualStudio.Extension.Tests
{
    /// <summary>
    /// The item rules read through ProjectProperties, and the project-load telemetry.
    /// </summary>
    public class ProjectSystemTests
    {
        private static async Task<ConfiguredProject> OpenAsync(string name, string outputType, string items)
        {
            // Each call overwrites the file for its name, so two calls with one name open the same
            // path.
            string file = Path.Combine(Ide.Folder, name + ".nfproj");
            File.WriteAllText(file, $@"<Project xmlns='http://schemas.microsoft.com/developer/msbuild/2003'>
  <PropertyGroup><OutputType>{outputType}</OutputType><IsTestProject>true</IsTestProject><NanoDebuggerCommand>nanoclr</NanoDebuggerCommand></PropertyGroup>
  <ItemGroup>{items}</ItemGroup>
</Project>");
            UnconfiguredProject project = await ProjectSystemStandIn.OpenProjectAsync(file, typeof(ProjectProperties).Assembly);
            return await project.GetSuggestedConfiguredProjectAsync();
        }

        [Fact]
        public async Task ItemPropertiesComeFromTheProjectFileThroughItsRulesOrTheFallbackRules()
        {
            // Copies the None rule embedded in the extension assembly next to the project, where
            // the PropertyPageSchema item refers to it. EmbeddedResource has no such item, so its
            // values come through the fallback, as the null Rule below shows.
            using (Stream rule = typeof(ProjectProperties).Assembly.GetManifestResourceStream("XamlRuleToCode:None.xaml"))
            using (Stream copy = File.Create(Path.Combine(Ide.Folder, "None.xaml")))
            {
                rule.CopyTo(copy);
            }

            ProjectProperties properties = new ProjectProperties(await OpenAsync("Rules", "Library", @"
    <PropertyPageSchema Include='None.xaml'><Context>File</Context></PropertyPageSchema>
    <None Include='readme.txt'><Link>docs\readme.txt</Link><CopyToOutputDirectory>PreserveNewest</CopyToOutputDirectory><Visible>false</Visible></None>
    <EmbeddedResource Include='Resources.resx'><Generator>nFResXFileCodeGenerator</Generator></EmbeddedResource>
    <Folder Include='Assets\' />"));

            None none = await properties.GetNonePropertiesAsync("readme.txt");
            Assert.NotNull(none.Rule);
            Assert.Equal("PreserveNewest", await none.CopyToOutputDirectory.GetEvaluatedValueAtEndAsync());
            Assert.Equal(@"docs\readme.txt", await none.Link.GetEvaluatedValueAtEndAsync());
            Assert.Equal("false", await none.Visible.GetEvaluatedValueAtEndAsync());

            EmbeddedResource resource = await properties.GetEmbeddedResourcePropertiesAsync("Resources.resx");
            // No rule was found for EmbeddedResource, yet Generator still evaluates from the
            // project file.
            Assert.Null(resource.Rule);
            Assert.Equal("nFResXFileCodeGenerator", await resource.Generator.GetEvaluatedValueAtEndAsync());
            Assert.Contains("Assets", await (await properties.GetFolderPropertiesAsync(@"Assets\")).FullPath.GetEvaluatedValueAtEndAsync());
            Assert.Equal("nanoclr", await (await properties.GetNanoDebuggerPropertiesAsync()).NanoDebuggerCommand.GetEvaluatedValueAtEndAsync());
        }

        [Fact]
        public async Task OpeningAProjectSendsOneProjectLoadedEvent()
        {
            // Using Ide runs its setup first: the extension is loaded and its telemetry points at
            // the local receiver before any project opens.
            await Ide.ExplorerAsync();

            // The Twice project is opened twice and must give a single Module event. The Once
            // project is opened last, and its Exe event is waited for before the Module events are
            // counted.
            await OpenAsync("Twice", "Module", string.Empty);
            await OpenAsync("Twice", "Module", string.Empty);
            await OpenAsync("Once", "Exe", string.Empty);
            await TelemetryTests.WaitForItemAsync("\"ProjectLoaded\"", "\"Exe\"");

            // Each received item is one line of JSON, so splitting on newlines counts events.
            Assert.Single(Ide.Telemetry.Items.Split('\n').Where(i => i.Contains("\"ProjectLoaded\"") && i.Contains("\"Module\"")));
            Assert.Contains("is_test_project", Ide.Telemetry.Items);
        }
    }
}

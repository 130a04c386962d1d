/*
 * Loads the built optimizer executable from the test output folder. It checks that the compiled
 * WPF resources hold the startup page's BAML under the key the resource lookup uses.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using Xunit;

namespace Tests.Optimizer
{
    public class StartupPageTests
    {
        [Fact]
        public void TheBuiltOptimizerHoldsThePageThatItsAppXamlStartsWith()
        {
            // App.xaml: StartupUri="MainWindow.xaml", looked up at the root of the assembly's resources.
            string dir = Path.GetDirectoryName(typeof(StartupPageTests).Assembly.Location);
            var exe = Assembly.LoadFrom(Path.Combine(dir, "Immersive Explorer Optimizer.exe"));
            // WPF stores resource keys in lowercase in the .g.resources stream, so the key is
            // matched as mainwindow.baml.
            using (var reader = new ResourceReader(exe.GetManifestResourceStream("Immersive Explorer Optimizer.g.resources")))
                Assert.Contains("mainwindow.baml", reader.Cast<DictionaryEntry>().Select(e => (string)e.Key));
        }
    }
}

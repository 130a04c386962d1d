using System.Collections.Generic;
using WPFExplorer;
using Xunit;

namespace Tests.Explorer
{
    public class SettingsTests
    {
        // MainWindow reads each setting with a default after SettingsStorage.Load (whose body
        // touches MainWindow, so the entries are given here as Load would read them).
        [Fact]
        public void SettingsReadWithDefaultsAndKeepTheDefaultsForTheNextSave()
        {
            var settings = new SettingsStorage();
            settings.entries = new Dictionary<string, string> { { "LightMode", "TRUE" }, { "ListView", "yes" }, { "OpenConfirm", "AlwaysAsk" } };

            Assert.True(settings.GetValueOrDefaultAsBool("LightMode", false));
            Assert.False(settings.GetValueOrDefaultAsBool("ListView", true));
            Assert.Equal("AlwaysAsk", settings.GetValueOrDefault("OpenConfirm", "AskTouch"));
            Assert.True(settings.GetValueOrDefaultAsBool("BlurEffect", true));
            Assert.Equal("Full", settings.GetValueOrDefault("LeftPanelState", "Full"));

            Assert.Equal("True", settings.entries["BlurEffect"]);
            Assert.Equal("Full", settings.entries["LeftPanelState"]);
            Assert.Equal("yes", settings.entries["ListView"]);
        }
    }
}

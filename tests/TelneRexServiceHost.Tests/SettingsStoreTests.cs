using System;
using System.IO;
using System.Reflection;
using App.Pipeline;
using Xunit;

namespace TelneRexServiceHost.Tests
{
    public class SettingsStoreTests
    {
        [Fact]
        public void SavedSettingsAreInTheFileAndAreReadBackFromIt()
        {
            // The folder does not exist yet, so Save has to create it.
            string file = Path.Combine(Path.GetTempPath(), "telnerex-" + Guid.NewGuid().ToString("N"), "settings.json");
            // The path-taking constructor is non-public and is reached by reflection.
            var constructor = typeof(SettingsStore).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(string) }, null);
            var settings = (SettingsStore)constructor.Invoke(new object[] { file });
            settings.DataDirectory = "/srv/telnerex";
            settings.LanguageId = 1;
            settings.ServicePort = 8080;

            settings.Save();

            Assert.Contains("\"/srv/telnerex\"", File.ReadAllText(file));
            var loaded = (SettingsStore)constructor.Invoke(new object[] { file });
            Assert.Equal("/srv/telnerex", loaded.DataDirectory);
            Assert.Equal(1, loaded.LanguageId);
            Assert.Equal((ushort)8080, loaded.ServicePort);

            // An empty settings file reads as no settings.
            File.WriteAllText(file, "");
            var empty = (SettingsStore)constructor.Invoke(new object[] { file });
            Assert.Null(empty.DataDirectory);
            // With an empty file, LanguageId falls back to 2.
            Assert.Equal(2, empty.LanguageId);
        }
    }
}

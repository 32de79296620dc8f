/*
 * Checks the file-backed settings. A value saved through the static SaveSetting is read back by a
 * new Settings, and missing or unreadable files fall back to defaults. ToString gives a JSON list
 * of the editable settings, each with key, label, type, allowed values and value.
 */
using Common;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telletro.Tests
{
    public class SettingsTests
    {
        public SettingsTests()
        {
            // xUnit builds a new instance for each test, so Config.Init runs before every test and
            // sets the paths used below.
            new Config().Init();
        }

        [Fact]
        public void SavedSettingIsReadBackByANewSettings()
        {
            Settings.SaveSetting(Settings.SettingsType.ClassSummaryDelay, 45);
            Settings.SaveSetting(Settings.SettingsType.SecureApi, true);

            Assert.Equal(45, new Settings().GetSetting(Settings.SettingsType.ClassSummaryDelay));
            Assert.Equal(true, new Settings().GetSetting(Settings.SettingsType.SecureApi));
            // SecureApi is set back to false because the web remote tests send their requests
            // without a password.
            Settings.SaveSetting(Settings.SettingsType.SecureApi, false);
        }

        [Fact]
        public void MissingOrUnreadableFileGivesTheDefault()
        {
            File.Delete(Config.SettingsPath + "\\8");
            File.Delete(Config.SettingsPath + "\\5");
            // Text that does not parse as a number counts as unreadable, the same as a missing
            // file.
            File.WriteAllText(Config.SettingsPath + "\\10", "not a number");
            Settings settings = new Settings();

            Assert.Equal(10, settings.GetSetting(Settings.SettingsType.ClassSummaryDelay));
            Assert.Empty((System.Collections.Generic.List<string>)settings.GetSetting(Settings.SettingsType.VideoPlaylist));
            Assert.Equal((int)Structures.ScaleModel.Tanita_SC240, settings.GetSetting(Settings.SettingsType.ScaleType));
        }

        [Fact]
        public void ToStringListsTheEditableSettingsWithLabelsAndAllowedValues()
        {
            Settings.SaveSetting(Settings.SettingsType.VideoPlaylist, new System.Collections.Generic.List<string> { "g1", "g2" });
            string json = new Settings().ToString();

            Assert.Contains("{\"aV\":[1,5,10,15],\"k\":7,\"l\":\"Schedule lead time (minutes)\",\"t\":\"Int32\",\"v\":1}", json);
            Assert.Contains("\"k\":5,\"l\":\"Video playlist\",\"t\":\"List`1\",\"v\":\"g1,g2\"", json);
            Assert.DoesNotContain("\"k\":1,", json);
            Assert.DoesNotContain("\"k\":17,", json);
        }
    }
}

/*
 * Checks that WriteConfig stores Settings.Instance in the config file and ReadConfig rebuilds it,
 * that a second write keeps the earlier file at the old-config path, and that reading gives null
 * for a missing, foreign or malformed file. The constructor and Dispose run the same reset, so
 * each test starts and ends with no files and no Instance.
 */
using System;
using System.IO;
using Xunit;

namespace PNGAnalyzer.Tests
{
    /// <summary>
    /// Start-up reads PNGAnalyzer.xml beside the exe, closing writes it. Here
    /// the file lies beside the test host, which is the entry assembly.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        public SettingsTests()
        {
            // Clears files left by an earlier run or test, so every test starts from an empty
            // folder.
            Dispose();
        }

        public void Dispose()
        {
            // File.Delete does nothing when the file is absent, so the reset also works on a clean
            // folder.
            File.Delete(Settings.GetConfigFilePath());
            File.Delete(Settings.GetOldConfigFilePath());
            // Instance is static and WriteConfig reads it, so a leftover value would leak into the
            // next test.
            Settings.Instance = null;
        }

        [Fact]
        public void WriteConfigThenReadConfigGivesBackEveryField()
        {
            Settings.Instance = new Settings
            {
                Version = "PNGAnalyzer ver 1.2.3.4",
                MainPosX = 11, MainPosY = 12, MainWidth = 800, MainHeight = 500,
                MainDivInfo = 401, MainDivViewer = 399,
                LastLogDirectory = "/logs", LastDirectoryPNG = "/pngs", LastLogFileName = "/logs/a.log",
                WindowMaximized = true, IsStretch = true, IsAutoSave = true,
                CheckTagString = "Parameters,Dream",
                CheckHeaderSkipMaxByte = 16, CheckTagMaxByte = 512, CheckMaxParametersByte = 4096,
                tagDescriptionPad = 2, tagParametersPad = 3,
                AnalyzeWindowX = 700, AnalyzeWindowY = 300,
                LogStartString = "<<", LogEndString = ">>",
            };

            Assert.True(Settings.WriteConfig());
            var read = Settings.ReadConfig();

            // The positions and sizes come back as double and the byte limits and pads as int, so
            // the expected literals carry the same types for boxed equality.
            Assert.Equal(
                new object[] { "PNGAnalyzer ver 1.2.3.4", 11.0, 12.0, 800.0, 500.0, 401.0, 399.0,
                    "/logs", "/pngs", "/logs/a.log", true, true, true, "Parameters,Dream",
                    16, 512, 4096, 2, 3, 700, 300, "<<", ">>" },
                new object[] { read.Version, read.MainPosX, read.MainPosY, read.MainWidth, read.MainHeight,
                    read.MainDivInfo, read.MainDivViewer,
                    read.LastLogDirectory, read.LastDirectoryPNG, read.LastLogFileName,
                    read.WindowMaximized, read.IsStretch, read.IsAutoSave, read.CheckTagString,
                    read.CheckHeaderSkipMaxByte, read.CheckTagMaxByte, read.CheckMaxParametersByte,
                    read.tagDescriptionPad, read.tagParametersPad, read.AnalyzeWindowX, read.AnalyzeWindowY,
                    read.LogStartString, read.LogEndString });
        }

        [Fact]
        public void WriteConfigKeepsThePreviousFileAsTheOldCopy()
        {
            Settings.Instance = new Settings { LastLogFileName = "first.log" };
            // This first write creates the file that the second write must keep as the old copy.
            Settings.WriteConfig();
            Settings.Instance = new Settings { LastLogFileName = "second.log" };
            Settings.WriteConfig();

            // Contains checks only that the value appears in the old file's text, not its layout.
            Assert.Contains("first.log", File.ReadAllText(Settings.GetOldConfigFilePath()));
            Assert.Equal("second.log", Settings.ReadConfig().LastLogFileName);
        }

        [Fact]
        public void ReadConfigGivesNullWhenTheFileIsMissingOrNotSettingsXml()
        {
            Assert.Null(Settings.ReadConfig());

            // Well-formed XML that is not Settings must still give null instead of throwing.
            File.WriteAllText(Settings.GetConfigFilePath(), "<SaveTagSeparator />");
            Assert.Null(Settings.ReadConfig());

            File.WriteAllText(Settings.GetConfigFilePath(), "not xml");
            Assert.Null(Settings.ReadConfig());
        }
    }
}

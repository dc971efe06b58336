/*
 * The console switches of Alnotor.Requirements: how the parser reads each one, and the console
 * runs through Startup.Main, whose return value is the exit code.
 */
using System;
using System.IO;
using Alnotor.Requirements;
using Alnotor.Requirements.CommandLine;
using Xunit;

namespace Alnotor.Requirements.Tests
{
    /// <summary>
    /// Checks how CommandLineParser.Parse turns switch arrays into an options object (startup type,
    /// mode flags, key=value pairs in Params, help and error lists) and runs Startup.Main once end
    /// to end, reading its return value as the exit code. Each fact builds its own input and shares
    /// no state with the others; the last one creates a temporary file and expects Main to remove
    /// it.
    /// </summary>
    public class CommandLineTests
    {
        [Fact]
        public void RunWithAppAndSilent_IsASilentConsoleRunForThatApp()
        {
            // /r with an app key plus /s must give a silent console run for that app, with none of
            // the other console mode flags set.
            var o = CommandLineParser.Parse(new[] { "/r", "app=X", "/s" });

            Assert.Equal(StartupType.Console, o.StartupType);
            Assert.True(o.Silent);
            Assert.Equal("X", o.Params["app"]);
            Assert.False(o.Help);
            // One combined check: if any of the three other mode flags is set, the test fails.
            Assert.False(o.IsFromTemp || o.FixFolder || o.ValidateProgramDataBasicFolders);
        }

        [Fact]
        public void NoArguments_StartsTheWindow()
        {
            // An empty array is the window case: a GUI start with no help requested.
            var o = CommandLineParser.Parse(new string[0]);

            Assert.Equal(StartupType.GUI, o.StartupType);
            Assert.False(o.Help);
        }

        [Fact]
        public void ConsoleSwitches_SetTheirFlagsAndKeepKeyValues()
        {
            // The path value holds a second '=' on purpose, to exercise the split rule stated
            // below.
            var temp = CommandLineParser.Parse(new[] { "/temp", "path=C:\\a=b.xml", "createCert=1" });
            Assert.True(temp.IsFromTemp);
            Assert.Equal(StartupType.Console, temp.StartupType);
            // Only the first '=' splits key from value.
            Assert.Equal("C:\\a=b.xml", temp.Params["path"]);
            Assert.Equal("1", temp.Params["createCert"]);

            // Switch order does not matter: /s before /validate_common_folders still sets both
            // flags and gives a console start.
            var folders = CommandLineParser.Parse(new[] { "/s", "/validate_common_folders" });
            Assert.True(folders.ValidateProgramDataBasicFolders);
            Assert.True(folders.Silent);
            Assert.Equal(StartupType.Console, folders.StartupType);

            // A Unix-style path passes through unchanged; for /fixfolder only the flag and the
            // value are checked, not the startup type.
            var fix = CommandLineParser.Parse(new[] { "/fixfolder", "path=/srv/1c" });
            Assert.True(fix.FixFolder);
            Assert.Equal("/srv/1c", fix.Params["path"]);
        }

        [Fact]
        public void Certificate_NeedsPortAndApp()
        {
            // /cert with both port and app gives a Certificate start and no help.
            var ok = CommandLineParser.Parse(new[] { "/cert", "port=8443", "app=5B02142A-A466-41AE-AF16-FBD039BC1AE3" });
            Assert.Equal(StartupType.Certificate, ok.StartupType);
            Assert.False(ok.Help);

            // Without app the parser falls back to help; errors are compared as a whole array, so
            // any extra message fails the test.
            var bad = CommandLineParser.Parse(new[] { "/c", "port=8443" });
            Assert.True(bad.Help);
            Assert.Equal(new[] { "Неверное число параметров!" }, bad.Errors);
        }

        [Fact]
        public void Help_ListsTheSwitchesAndUsage()
        {
            // /help alone sets Help; GetHelp is checked only for substrings, so the text around
            // them can change.
            Assert.True(CommandLineParser.Parse(new[] { "/help" }).Help);

            string help = CommandLineParser.GetHelp();
            Assert.Contains("/c(/cert)", help);
            Assert.Contains("/r(/run)", help);
            Assert.Contains("Alnotor.Requirements /c port=<port> app=<app guid>", help);
        }

        [Fact]
        public void Temp_ReadsAndDeletesTheAppFile_EmptyAppSucceeds()
        {
            // A GUID in the name keeps repeated or parallel runs apart in the shared temp folder.
            string path = Path.Combine(Path.GetTempPath(), "reqTempApp_" + Guid.NewGuid().ToString("N") + ".xml");
            // An empty app file is the edge case here: Main must still return 0 and delete the
            // file it was given.
            File.WriteAllText(path, "");

            int code = Startup.Main(new[] { "/temp", "path=" + path, "/s" });

            Assert.Equal(0, code);
            Assert.False(File.Exists(path));
        }

    }
}

/*
 * Checks that Setup.Install writes server, token, store and counter into config.ini under
 * App.InstallDir, places DorroDor.exe there, and sets a quoted per-user Run entry named DorroDor
 * when its last argument is true and removes it when false. A second install must replace the
 * token yet keep a hotkey the user changed. Parallel test runs are off for the whole assembly, so
 * these shared files and registry values see one test at a time.
 */
using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorroDor.Tests
{
    public class SetupTests
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        static object RunValue()
        {
            using (var run = Registry.CurrentUser.OpenSubKey(RunKey)) return run == null ? null : run.GetValue("DorroDor");
        }

        [Fact]
        public void InstallWritesConfigKeepsChosenHotkeyAndFollowsStartup()
        {
            string ini = Path.Combine(App.InstallDir, "config.ini"), exe = Path.Combine(App.InstallDir, "DorroDor.exe");
            // Starting with no config file makes the expected F9 the hotkey that Install writes on
            // its own.
            if (File.Exists(ini)) File.Delete(ini);

            Setup.Install("http://127.0.0.1:1", "tok1", "Corner Cafe", "Front", true);
            var c = Config.Load(ini);
            Assert.Equal(new[] { "http://127.0.0.1:1", "tok1", "Corner Cafe", "Front", "F9" },
                new[] { c.Get("server"), c.Get("token"), c.Get("store"), c.Get("counter"), c.Get("hotkey") });
            Assert.True(File.Exists(exe));
            Assert.Equal("\"" + exe + "\"", RunValue());

            c.Set("hotkey", "F8");
            c.Save();
            Setup.Install("http://127.0.0.1:2", "tok2", "Corner Cafe", "Back", false);
            c = Config.Load(ini);
            Assert.Equal("tok2", c.Get("token"));
            Assert.Equal("F8", c.Get("hotkey"));
            Assert.Null(RunValue());
        }
    }
}

/*
 * Drives Uninstaller through registration and removal, answers its message boxes automatically,
 * and checks the file tree, the per-user uninstall entry and the documents data folder afterward.
 * Each test gets its own temp root. The constructor clears the registry entry and points
 * MADDEN08_DOCS_OVERRIDE at root/docs, and Dispose clears both the entry and the root. Some tests
 * start ln, cp and /bin/sleep, so they need those tools on the path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Madden08Setup
{
    // One class, so the tests run one at a time: they share the registry entry and the documents
    // variable.
    public class UninstallerTests : IDisposable
    {
        const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Madden08Recompiled";
        /// <summary>
        /// A GUID makes the root unique for each test instance, so leftovers from an earlier run
        /// never collide with it.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "madden08-tests-" + Guid.NewGuid().ToString("N"));

        public UninstallerTests()
        {
            Directory.CreateDirectory(root);
            // Passing false turns this into a no-op when the key is absent, so every test starts
            // with no registered install.
            Registry.CurrentUser.DeleteSubKeyTree(RegKey, false);
            // Keeps the madden08 data folder that the tests create and check inside the temp tree.
            Environment.SetEnvironmentVariable("MADDEN08_DOCS_OVERRIDE", Path.Combine(root, "docs"));
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(RegKey, false);
            Directory.Delete(root, true);
        }

        // A folder holding the three marker files that CheckFolder asks for.
        string Install(string name)
        {
            string dir = Path.Combine(root, name);
            Directory.CreateDirectory(Path.Combine(dir, "scripts"));
            foreach (var f in new[] { "setup.bat", "scripts/setup.ps1", "madden08_manifest.toml" })
                File.WriteAllText(Path.Combine(dir, f), "");
            return dir;
        }

        static string[] Tree(string dir)
        {
            // Sorting means two snapshots compare equal exactly when the same paths exist,
            // whatever order the enumeration returns them in.
            return Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories).OrderBy(s => s).ToArray();
        }

        // Answers each message box that the call opens with the next button text in turn; a box
        // without that button is closed instead, and the test fails.
        static T Answer<T>(Func<T> call, params string[] buttons)
        {
            var seen = new HashSet<Form>();
            var answered = new List<string>();
            // A Forms timer ticks through the message loop that a modal box keeps running, so the
            // handler can click buttons while call() is still blocked.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // The seen set stops a box that is still closing from being answered a second
                // time.
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && !seen.Contains(f));
                if (box == null) return;
                seen.Add(box);
                // Once every expected answer is used, any further box looks for "(none)" and finds
                // no button. It is then closed, and its "(closed)" entry makes the final
                // comparison fail.
                string want = answered.Count < buttons.Length ? buttons[answered.Count] : "(none)";
                // Ampersands are stripped so that an accelerator label such as "&Yes" still
                // matches "Yes".
                Button b = box.Controls.OfType<Button>().FirstOrDefault(x => x.Text.Replace("&", "") == want);
                answered.Add(b != null ? want : "(closed)");
                if (b != null) b.PerformClick(); else box.Close();
            };
            timer.Start();
            try { return call(); }
            finally
            {
                timer.Dispose();
                // The timer is disposed before the check, so no tick runs during it. A box that
                // never appeared leaves answered shorter than buttons.
                Assert.Equal(buttons, answered);
            }
        }

        [Fact]
        public void RegisterWritesTheEntryThatFindInstalledReads()
        {
            string dir = Install("game");
            Answer(() => Uninstaller.Handle(new[] { "/register", dir }), "OK");

            string copy = Path.Combine(dir, "MaddenNFL08-Recompiled-Setup.exe");
            // Registration copies the running executable into the folder byte for byte, and the
            // uninstall string runs that copy with /uninstall and the folder.
            Assert.Equal(File.ReadAllBytes(Application.ExecutablePath), File.ReadAllBytes(copy));
            using (var k = Registry.CurrentUser.OpenSubKey(RegKey))
            {
                Assert.Equal(dir, k.GetValue("InstallLocation"));
                Assert.Equal("\"" + copy + "\" /uninstall \"" + dir + "\"", k.GetValue("UninstallString"));
                Assert.Equal(Path.Combine(dir, "dist", "madden08.exe"), k.GetValue("DisplayIcon"));
            }
            Assert.Equal(dir, Uninstaller.FindInstalled());

            // Once the registered folder is gone, FindInstalled returns null even though the
            // registry entry remains.
            Directory.Delete(dir, true);
            Assert.Null(Uninstaller.FindInstalled());
        }

        [Fact]
        public void RefusalsAndNoChangeNothing()
        {
            string partial = Install("partial");
            File.Delete(Path.Combine(partial, "madden08_manifest.toml"));
            string[] before = Tree(partial);
            // A folder missing one of the three marker files is refused with a single OK box,
            // returns 0 and is left untouched.
            Assert.Equal(0, Answer(() => Uninstaller.Run(null, partial, false), "OK"));
            Assert.Equal(before, Tree(partial));

            Assert.Equal(0, Answer(() => Uninstaller.Run(null, Path.Combine(root, "missing"), false), "OK"));

            string dir = Install("game");
            before = Tree(dir);
            // Answering No to the confirmation returns 0 and leaves every file in place.
            Assert.Equal(0, Answer(() => Uninstaller.Run(null, dir, false), "No"));
            Assert.Equal(before, Tree(dir));
        }

        [Fact]
        public void UninstallRemovesTheLinkNotItsTarget()
        {
            string dir = Install("game folder");
            string target = Path.Combine(root, "original game");
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "game.iso"), "data");
            // The assets entry is a symbolic link to a folder outside the install.
            Assert.True(Process.Start("ln", "-s \"" + target + "\" \"" + Path.Combine(dir, "assets") + "\"").WaitForExit(5000));
            string data = Path.Combine(root, "docs", "madden08");
            Directory.CreateDirectory(data);
            Answer(() => Uninstaller.Handle(new[] { "/register", dir }), "OK");

            // Yes confirms the removal and No keeps the data folder. It returns 1, deletes the
            // link but not the file it points to, and drops the entry for this folder.
            Assert.Equal(1, Answer(() => Uninstaller.Run(null, dir, false), "Yes", "No", "OK"));
            Assert.False(Directory.Exists(dir));
            Assert.Equal("data", File.ReadAllText(Path.Combine(target, "game.iso")));
            Assert.True(Directory.Exists(data));
            Assert.Null(Registry.CurrentUser.OpenSubKey(RegKey));
        }

        [Fact]
        public void UninstallKeepsRealAssetsAndAnotherInstallsEntry()
        {
            string dir = Install("game");
            Directory.CreateDirectory(Path.Combine(dir, "assets", "art"));
            File.WriteAllText(Path.Combine(dir, "assets", "art", "logo.png"), "png");
            string data = Path.Combine(root, "docs", "madden08");
            Directory.CreateDirectory(data);
            string other = Install("other");
            Answer(() => Uninstaller.Handle(new[] { "/register", other }), "OK");

            // Answering Yes the second time deletes the data folder. A real assets folder
            // survives, and the entry registered for the other folder is kept.
            Assert.Equal(1, Answer(() => Uninstaller.Run(null, dir, false), "Yes", "Yes", "OK"));
            Assert.Equal(new[] { Path.Combine(dir, "assets"), Path.Combine(dir, "assets", "art"), Path.Combine(dir, "assets", "art", "logo.png") }, Tree(dir));
            Assert.False(Directory.Exists(data));
            Assert.Equal(other, Uninstaller.FindInstalled());
        }

        [Fact]
        public void UninstallStopsWhileTheGameRunsFromTheFolder()
        {
            string dir = Install("game");
            Directory.CreateDirectory(Path.Combine(dir, "dist"));
            string game = Path.Combine(dir, "dist", "madden08");
            // The game is a copy of /bin/sleep named madden08 in dist, so a process really runs
            // from the install folder.
            Process.Start("cp", "/bin/sleep \"" + game + "\"").WaitForExit();
            string[] before = Tree(dir);
            using (var p = Process.Start(game, "60"))
            {
                try
                {
                    // While that process runs, the uninstaller refuses with one OK box and changes
                    // nothing.
                    Assert.Equal(0, Answer(() => Uninstaller.Run(null, dir, false), "OK"));
                    Assert.Equal(before, Tree(dir));
                }
                finally { p.Kill(); p.WaitForExit(); }
            }
        }

        [Fact]
        public void StartWithNoArgumentsUninstallsTheInstalledFolder()
        {
            string dir = Install("game");
            Answer(() => Uninstaller.Handle(new[] { "/register", dir }), "OK");
            // Only the "Continue?" question has a No button: the start found the folder.
            Answer(() => { Program.Main(new string[0]); return 0; }, "No");
            // Declining the confirmation leaves the registered folder in place.
            Assert.True(Directory.Exists(dir));

            Directory.Delete(dir, true);
            // With the folder gone, FindInstalled finds nothing and Run shows only a single OK
            // warning.
            Answer(() => { Program.Main(new string[0]); return 0; }, "OK");
        }
    }
}

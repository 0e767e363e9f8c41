/*
 * Removes an installed copy of the game and keeps its per-user entry in Windows' installed apps
 * list. Handle maps command-line switches onto Run or Register. Run checks the folder and refuses
 * while the game runs from it. If the running executable sits inside that folder, Run copies
 * itself to the temp folder and relaunches as /uninstall-copy. The copy asks the user, unlinks an
 * 'assets' junction without following it, deletes the folder, the matching desktop shortcut and
 * the registry entry, optionally deletes the shared save data, and finally schedules its own
 * deletion.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Madden08Setup
{
    static class Uninstaller
    {
        /// <summary>
        /// Per-user key under HKCU. Register writes it and FindInstalled reads its InstallLocation.
        /// RemoveRegistration deletes it only when it still points at the removed folder.
        /// </summary>
        const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Madden08Recompiled";
        const string Title = "Madden NFL 08 Recompiled - Uninstall";
        /// <summary>
        /// Name the executable is copied to inside the install folder; the UninstallString launches
        /// this copy with /uninstall.
        /// </summary>
        const string CopyName = "MaddenNFL08-Recompiled-Setup.exe";

        // /uninstall      : clicked from inside the install folder. Removes it and relaunches a copy
        //                   from the temp folder to finish.
        // /uninstall-copy : the temp copy. Removes it on the way out, after the original has let go.
        // /register       : rewrites the Apps list entry from the folder the copy is actually sitting
        //                   in. Used when you move the folder yourself, so the entry keeps pointing at
        //                   something real.
        public static bool Handle(string[] args)
        {
            // A false result means no switch was recognised and nothing was done.
            if (args == null || args.Length == 0) return false;
            var cmd = args[0].ToLowerInvariant();
            // The folder is the second argument when given. Otherwise it is the folder holding the
            // running executable, so a bare "/register" registers wherever the executable now
            // sits.
            string dir = args.Length > 1 ? args[1] : Path.GetDirectoryName(Application.ExecutablePath);

            if (cmd == "/uninstall")
            {
                // Run's result code is not needed here, since the process only handled the switch.
                Run(null, dir, false);
                return true;
            }
            if (cmd == "/uninstall-copy")
            {
                Run(null, dir, true);
                return true;
            }
            if (cmd == "/register")
            {
                // If Normalize cannot resolve the path it returns null, and Register then does
                // nothing and reports nothing.
                Register(Normalize(dir), s => MessageBox.Show(s, Title));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null if the key or value is missing, the value is not a string, the folder no
        /// longer exists, or the registry read throws.
        /// </summary>
        public static string FindInstalled()
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(RegKey))
                {
                    if (k == null) return null;
                    var loc = k.GetValue("InstallLocation") as string;
                    if (loc != null && Directory.Exists(loc)) return loc;
                }
            }
            catch (Exception) { }
            return null;
        }

        // Put the uninstaller and its Apps list entry into an existing install.
        public static void Register(string dir, Action<string> log)
        {
            if (dir == null) return;
            try
            {
                string copy = Path.Combine(dir, CopyName);
                string from = Application.ExecutablePath;
                // Skipping the copy when source and destination are the same avoids copying the
                // running executable onto itself.
                if (!SamePath(from, copy)) File.Copy(from, copy, true);

                string dist = Path.Combine(dir, "dist");
                string icon = Path.Combine(dist, "madden08.ico");
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey))
                {
                    k.SetValue("DisplayName", "Madden NFL 08 Recompiled");
                    k.SetValue("DisplayVersion", "0.1");
                    k.SetValue("Publisher", "tinkerer42");
                    k.SetValue("InstallLocation", dir);
                    // Without an .ico file, the game executable in 'dist' supplies the icon.
                    k.SetValue("DisplayIcon", File.Exists(icon) ? icon : Path.Combine(dist, "madden08.exe"));
                    // Both paths are quoted so spaces survive. Passing the folder explicitly means
                    // Handle does not fall back to the executable's own folder.
                    k.SetValue("UninstallString", "\"" + copy + "\" /uninstall \"" + dir + "\"");
                    // These two DWORDs hide the Modify and Repair options for the entry.
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
                // Success and failure both go through log rather than an exception, so callers
                // only need to show the text.
                log("Added to Windows' list of installed apps (Settings, Apps). Uninstaller: " + copy);
            }
            catch (Exception e) { log("Could not add the uninstall entry: " + e.Message); }
        }

        // Returns: 0 = stopped or cancelled, 1 = removed, 2 = relaunched a copy.
        public static int Run(IWin32Window owner, string dir)
        {
            return Run(owner, dir, false);
        }

        /// <summary>
        /// When fromCopy is true, this is the temp copy. It skips the relocation step and deletes
        /// itself at the end.
        /// </summary>
        public static int Run(IWin32Window owner, string dir, bool fromCopy)
        {
            try
            {
                // A path that cannot be resolved becomes null here and is then rejected by
                // CheckFolder.
                dir = Normalize(dir);
                string fault = CheckFolder(dir);
                if (fault != null)
                {
                    MessageBox.Show(owner, fault, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 0;
                }

                if (GameIsRunning(dir))
                {
                    MessageBox.Show(owner, "The game is running. Close it and try again.", Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 0;
                }

                // Windows will not delete the folder of a process that is running from it.
                // If that is where we are, move out first and come back as a copy.
                string self = Application.ExecutablePath;
                // The fromCopy guard stops the temp copy from relaunching again. IsInside only
                // matches paths strictly below dir.
                if (!fromCopy && IsInside(self, dir))
                {
                    // Eight random hex characters keep the name from clashing with a copy left
                    // over from an earlier run.
                    string temp = Path.Combine(Path.GetTempPath(), "Madden08-uninstall-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                    File.Copy(self, temp, true);
                    // The original returns 2 straight after starting the copy. Exiting releases
                    // its hold on the folder.
                    Process.Start(new ProcessStartInfo(temp, "/uninstall-copy \"" + dir + "\"") { UseShellExecute = false });
                    return 2;
                }

                string assets = Path.Combine(dir, "assets");
                // A reparse point here (a junction or symlink) is unlinked later. A real directory
                // is kept. If 'assets' is missing, both flags are false.
                bool assetsLink = IsReparse(assets);
                bool assetsHasFiles = !assetsLink && Directory.Exists(assets);

                string question = "This removes Madden NFL 08 Recompiled from:\r\n" + dir +
                    "\r\n\r\nIt does NOT touch your game files, Git or Visual Studio.";
                if (assetsHasFiles) question += "\r\n\r\nThe 'assets' folder inside it holds real files (it is not a link to your game folder), so it will be kept.";
                question += "\r\n\r\nContinue?";
                // The default button is No, so pressing Enter cancels without deleting anything.
                if (MessageBox.Show(owner, question, Title, MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return 0;

                // The environment variable, when set and non-empty, replaces the Documents folder
                // as the parent of the save data.
                string docs = Environment.GetEnvironmentVariable("MADDEN08_DOCS_OVERRIDE");
                if (string.IsNullOrEmpty(docs)) docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                string appdata = Path.Combine(docs, "madden08");
                bool removeData = false;
                if (Directory.Exists(appdata))
                {
                    string msg = "Your saves, achievements, settings and shader cache are stored in:\r\n" + appdata +
                                 "\r\n\r\nEvery build of this game on this PC shares them. Delete them too?" +
                                 "\r\n\r\nYes = delete them permanently" +
                                 "\r\nNo = keep them (recommended)";
                    removeData = MessageBox.Show(owner, msg, Title, MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
                }

                // Gives the original process time to exit before its folder is deleted.
                if (fromCopy) Thread.Sleep(1500);

                // The junction first: delete 'assets' itself, not what it points at.
                if (assetsLink)
                {
                    // rmdir without /s removes only the link itself. If the link survives, the
                    // throw is caught below and reported, and Run returns 0 before any other
                    // deletion.
                    RunCmd("rmdir \"%TARGET_PATH%\"", assets);
                    if (IsReparse(assets) || Directory.Exists(assets))
                        throw new Exception("The link to your game folder could not be removed, so nothing was deleted. Your game files are safe.");
                }

                bool partial = false;
                // With a real 'assets' folder, each other top-level folder and file is deleted one
                // by one. A failure marks the result partial but does not stop the loop.
                if (assetsHasFiles) { foreach (var d in Directory.GetDirectories(dir)) { if (!SamePath(d, assets)) { if (!DeleteDir(d)) partial = true; } } foreach (var f in Directory.GetFiles(dir)) { if (!DeleteFileSafe(f)) partial = true; } }
                else if (!DeleteDir(dir)) partial = true;

                try
                {
                    // The desktop shortcut is deleted only when its resolved target lies inside
                    // the removed folder. A failure here is ignored and does not affect the
                    // result.
                    string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Madden NFL 08 Recompiled.lnk");
                    if (File.Exists(lnk))
                    {
                        string target = ShortcutTarget(lnk);
                        if (target != null && IsInside(target, dir)) File.Delete(lnk);
                    }
                }
                catch (Exception) { }

                // The registry entry is removed whether or not every file could be deleted.
                RemoveRegistration(dir);

                bool dataPartial = false;
                // removeData is true only if the folder existed and the user answered Yes.
                if (removeData && !DeleteDir(appdata)) dataPartial = true;

                string outcome = "Madden NFL 08 Recompiled was removed from " + dir + ".";
                if (partial) outcome += "\r\n\r\nSome files could not be deleted. Close anything that is using them and delete the folder by hand.";
                if (assetsHasFiles) outcome += "\r\n\r\nThe 'assets' folder was kept because it holds real files.";
                if (removeData) outcome += dataPartial ? "\r\n\r\nSome of your saves could not be deleted." : "\r\n\r\nYour saves and settings were deleted.";
                else if (Directory.Exists(appdata)) outcome += "\r\n\r\nYour saves and settings were kept.";
                outcome += "\r\n\r\nYour game folder, Git and Visual Studio were not touched.";
                MessageBox.Show(owner, outcome, Title, MessageBoxButtons.OK, MessageBoxIcon.Information);

                if (fromCopy)
                {
                    // This copy is not removed itself: Windows has not let us go yet. Hand it to a
                    // hidden command line that waits a few seconds and then deletes it.
                    try
                    {
                        // ping with -n 4 sends four echoes about a second apart, a wait of roughly
                        // three seconds. The executable's path travels in TARGET_PATH, as with
                        // RunCmd.
                        var psi = new ProcessStartInfo("cmd.exe",
                            "/c ping 127.0.0.1 -n 4 >nul & del /f /q \"%TARGET_PATH%\"")
                            { UseShellExecute = false, CreateNoWindow = true };
                        psi.EnvironmentVariables["TARGET_PATH"] = Application.ExecutablePath;
                        Process.Start(psi);
                    }
                    catch (Exception) { }
                }
                return 1;
            }
            catch (Exception e)
            {
                // Any unexpected exception in the steps above ends here, and the user sees its
                // message.
                MessageBox.Show(owner, "The uninstall stopped: " + e.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 0;
            }
        }

        static string CheckFolder(string dir)
        {
            // Rejects null and paths shorter than six characters. For example, "C:\ab" has five
            // characters and is refused.
            if (dir == null || dir.Length < 6) return "That install folder is not valid.";
            if (!Directory.Exists(dir)) return "The folder does not exist:\r\n" + dir;
            // A drive such as "D:\" normalises to "D:" and is already too short. This check
            // catches longer roots, such as a network share root.
            if (SamePath(dir, Path.GetPathRoot(dir))) return "That is a whole drive, not an install folder.";

            // All three marker files must exist before anything is deleted.
            if (!(File.Exists(Path.Combine(dir, "setup.bat"))
               && File.Exists(Path.Combine(dir, @"scripts\setup.ps1"))
               && File.Exists(Path.Combine(dir, "madden08_manifest.toml"))))
                return "This does not look like a Madden NFL 08 Recompiled install folder, so nothing was changed:\r\n" + dir;
            return null;
        }

        static bool GameIsRunning(string dir)
        {
            // Matches by process name without extension. MainModule can throw for processes this
            // one cannot inspect; those are skipped and count as not running.
            foreach (var p in Process.GetProcessesByName("madden08"))
            {
                try { if (IsInside(p.MainModule.FileName, dir)) return true; } catch (Exception) { }
            }
            return false;
        }

        static string Normalize(string dir)
        {
            if (dir == null) return null;
            // Strips whitespace, surrounding quotes and trailing backslashes, so "C:\Games\X\"
            // with quotes becomes C:\Games\X.
            try { return Path.GetFullPath(dir.Trim().Trim('"')).TrimEnd('\\'); } catch (Exception) { return null; }
        }

        static bool SamePath(string a, string b)
        {
            if (a == null || b == null) return false;
            // Compares full paths case-insensitively, ignoring trailing backslashes. Null or
            // unresolvable paths never match.
            try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return false; }
        }

        static bool IsInside(string path, string dir)
        {
            if (path == null || dir == null) return false;
            try
            {
                string p = Path.GetFullPath(path);
                // The appended separator means C:\Game2\x does not count as inside C:\Game, and a
                // folder does not count as inside itself.
                string d = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return p.StartsWith(d, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        static bool IsReparse(string path)
        {
            // A missing path makes GetAttributes throw, which yields false.
            try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
            catch (Exception) { return false; }
        }

        // The path travels in an environment variable, so cmd never reads it as part of the command.
        static int RunCmd(string args, string path)
        {
            try
            {
                var psi = new ProcessStartInfo("cmd.exe", "/c " + args);
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.EnvironmentVariables["TARGET_PATH"] = path;
                // Waits for cmd to finish and returns its exit code, or -1 if it cannot start.
                // Callers ignore the code and check the filesystem instead.
                using (var p = Process.Start(psi)) { p.WaitForExit(); return p.ExitCode; }
            }
            catch (Exception) { return -1; }
        }

        static bool DeleteDir(string path)
        {
            // Up to three attempts, one second apart, so files that are locked briefly can still
            // go. The result is whether the folder is gone.
            for (int i = 0; i < 3; i++)
            {
                if (!Directory.Exists(path)) return true;
                RunCmd("rmdir /s /q \"%TARGET_PATH%\"", path);
                if (!Directory.Exists(path)) return true;
                Thread.Sleep(1000);
            }
            return !Directory.Exists(path);
        }

        // File.Delete cannot take a read-only file (git pack files are), so clear that first.
        static bool DeleteFileSafe(string path)
        {
            try { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); } catch (Exception) { }
            // The result is whether the file is gone, not whether the calls above threw.
            return !File.Exists(path);
        }

        // The shortcut's target, where Windows will say. Getting it wrong only means the
        // shortcut is left behind, so this stays on the safe side.
        static string ShortcutTarget(string lnk)
        {
            try
            {
                // Late-bound COM. CreateShortcut on an existing .lnk path loads that shortcut, and
                // TargetPath then reads its target.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                return sc.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, sc, null) as string;
            }
            catch (Exception) { return null; }
        }

        static void RemoveRegistration(string dir)
        {
            try
            {
                string at = null;
                using (var k = Registry.CurrentUser.OpenSubKey(RegKey))
                { if (k != null) at = k.GetValue("InstallLocation") as string; }
                // Only if the entry points at this folder; an entry for another install is left alone.
                if (at != null && SamePath(at, dir)) Registry.CurrentUser.DeleteSubKey(RegKey, false);
            }
            catch (Exception) { }
        }
    }
}

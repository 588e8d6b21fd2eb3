/*
 * Installs and uninstalls a Windows game for the current user from a zip archive embedded as the
 * manifest resource payload.zip, writing only to per-user folders and the HKCU registry hive. Main
 * picks the mode: when the running executable is named uninstall.exe it removes the install beside
 * it; otherwise it installs, either directly with /SILENT or through a dialog that calls back into
 * Install. Install extracts the payload, creates shortcuts through WScript.Shell, registers an
 * entry under the current user's Uninstall key and copies itself into the install folder as
 * uninstall.exe, which is what later turns the same binary into the uninstaller. Uninstall walks
 * the same embedded archive to learn which files to delete, then hands removal of itself and the
 * folder to a delayed cmd process.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RiftSetup
{
    static class Program
    {
        const string AppName = "Последний квартал";
        const string Ver = "1.7.0";
        /// <summary>
        /// Install writes this key and Uninstall deletes it, so both must use the same path for the
        /// entry to leave the installed-programs list.
        /// </summary>
        const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RiftNativeGame";

        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            // Arguments are matched case-insensitively and unknown ones are ignored; /DIR= takes
            // the rest of the argument with quotes trimmed, e.g. /DIR="D:\Games\X" gives
            // D:\Games\X, and a later /DIR= replaces an earlier one.
            string dir = null; bool silent = false;
            foreach (var a in args)
            {
                if (a.Equals("/SILENT", StringComparison.OrdinalIgnoreCase)) silent = true;
                else if (a.StartsWith("/DIR=", StringComparison.OrdinalIgnoreCase)) dir = a.Substring(5).Trim('"');
            }
            string exe = Assembly.GetExecutingAssembly().Location;
            // The mode depends only on the file name, so the copy made at the end of Install
            // uninstalls the folder it sits in, and /DIR= has no effect there.
            if (Path.GetFileName(exe).Equals("uninstall.exe", StringComparison.OrdinalIgnoreCase))
                return Uninstall(Path.GetDirectoryName(exe), silent);
            if (dir == null) dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rift");
            // A silent install always adds a desktop shortcut and never launches the game; the
            // process exit code is Install's 0 or 1.
            if (silent) return Install(dir, true, false);
            // The form runs Install itself and ends the message loop, so Main returns 0 here
            // whatever the install's result.
            Application.Run(new UiForm(dir));
            return 0;
        }

        /// <summary>
        /// Returns 0 on success, or 1 after showing the exception message; the first exception not
        /// caught inside aborts every later step, so a failed extraction leaves shortcuts and
        /// registry untouched.
        /// </summary>
        static int Install(string dir, bool desktopShortcut, bool launchAfter)
        {
            try
            {
                Directory.CreateDirectory(dir);
                // The process id in the name keeps two installers running at once from sharing a
                // temp file; the resource is copied to disk so ZipFile.OpenRead can open it by
                // path.
                string tmp = Path.Combine(Path.GetTempPath(), "rift-payload-" + Process.GetCurrentProcess().Id + ".zip");
                // извлечь встроенный архив
                var asm = Assembly.GetExecutingAssembly();
                using (var src = asm.GetManifestResourceStream("payload.zip"))
                using (var dst = File.Create(tmp)) src.CopyTo(dst);
                using (var zip = ZipFile.OpenRead(tmp))
                {
                    foreach (var e in zip.Entries)
                    {
                        string rel = e.FullName.Replace('/', Path.DirectorySeparatorChar);
                        // Entries with an empty name or containing .. are skipped rather than
                        // extracted.
                        if (rel.Length == 0 || rel.Contains("..")) continue;
                        string dest = Path.Combine(dir, rel);
                        // Directory entries end in a separator after the replacement, so they are
                        // only created, never extracted.
                        if (rel.EndsWith("\\") || rel.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        { Directory.CreateDirectory(dest); continue; }
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        // Existing non-.exe files are deleted quietly; if that delete fails the
                        // file is still present and the next block retries it.
                        if (File.Exists(dest) && !dest.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                            try { File.Delete(dest); } catch { }
                        // Any file still present gets a second delete; if that throws, it is
                        // renamed to name.old, replacing an earlier .old, and if the rename also
                        // fails the install stops with a file-busy message naming the entry.
                        if (File.Exists(dest))
                        {
                            try { File.Delete(dest); }
                            catch
                            {
                                string old = dest + ".old";
                                try { if (File.Exists(old)) File.Delete(old); File.Move(dest, old); }
                                catch { throw new IOException("Файл занят: " + rel + ". Закройте игру и повторите установку."); }
                            }
                        }
                        // ExtractToFile without overwrite throws when the target exists, which is
                        // why the file is cleared or renamed first.
                        e.ExtractToFile(dest);
                    }
                }
                // The temp archive is deleted only on this success path and a failure to delete it
                // is ignored.
                try { File.Delete(tmp); } catch { }

                // ярлыки
                string target = Path.Combine(dir, "Rift.exe");
                string iconPath = Path.Combine(dir, "rift.ico");
                // Without rift.ico the shortcut takes its icon from the game executable.
                string icon = File.Exists(iconPath) ? iconPath : target;
                // The Start Menu shortcut is always created; the desktop one only when requested.
                string lnkMenu = Path.Combine(StartMenuDir(), AppName + ".lnk");
                Shortcut(lnkMenu, target, icon, dir);
                if (desktopShortcut)
                    Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk"), target, icon, dir);

                // реестр (Программы и компоненты)
                using (var key = Registry.CurrentUser.CreateSubKey(RegKey))
                {
                    key.SetValue("DisplayName", AppName);
                    key.SetValue("DisplayVersion", Ver);
                    key.SetValue("Publisher", "publisher.example");
                    key.SetValue("InstallLocation", dir + "\\");
                    key.SetValue("DisplayIcon", target);
                    // Both commands quote the path; the quiet one adds /SILENT, which Main passes
                    // to Uninstall to suppress its message boxes.
                    key.SetValue("UninstallString", "\"" + Path.Combine(dir, "uninstall.exe") + "\"");
                    key.SetValue("QuietUninstallString", "\"" + Path.Combine(dir, "uninstall.exe") + "\" /SILENT");
                }
                // uninstall.exe = копия самого установщика
                try { File.Copy(Application.ExecutablePath, Path.Combine(dir, "uninstall.exe"), true); } catch { }

                if (launchAfter)
                {
                    var psi = new ProcessStartInfo(target);
                    // The game is started with its install folder as working directory.
                    psi.WorkingDirectory = dir;
                    Process.Start(psi);
                }
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Установка не удалась", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        static string StartMenuDir()
        {
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Windows\Start Menu\Programs");
            Directory.CreateDirectory(d);
            return d;
        }

        // ярлык через WScript.Shell
        static void Shortcut(string lnk, string target, string icon, string workdir)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(lnk));
            var t = Type.GetType("WScript.Shell, WScript") ?? Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            var s = sc.GetType();
            s.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target });
            s.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { icon + ",0" });
            s.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { workdir });
            s.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
        }

        /// <summary>
        /// Kills running processes named Rift so their files can be deleted, then removes
        /// shortcuts, registry key, files and folders, each as best effort; only a failure outside
        /// the inner try blocks, such as opening the embedded archive, returns 1.
        /// </summary>
        static int Uninstall(string dir, bool silent)
        {
            try
            {
                // остановить игру
                foreach (var p in Process.GetProcessesByName("Rift"))
                    try { p.Kill(); } catch { }
                // ярлыки
                string lnkMenu = Path.Combine(StartMenuDir(), AppName + ".lnk");
                // Both shortcuts are removed whether or not the desktop one was chosen at install.
                try { if (File.Exists(lnkMenu)) File.Delete(lnkMenu); } catch { }
                string lnkDesktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk");
                try { if (File.Exists(lnkDesktop)) File.Delete(lnkDesktop); } catch { }
                // реестр
                try { Registry.CurrentUser.DeleteSubKey(RegKey, false); } catch { }
                // удалить установленные файлы (по встроенному архиву) и опустевшие папки
                using (var zip = new ZipArchive(Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")))
                {
                    foreach (var e in zip.Entries)
                    {
                        string rel = e.FullName.Replace('/', Path.DirectorySeparatorChar);
                        if (rel.Length == 0 || rel.Contains("..")) continue;
                        string f = Path.Combine(dir, rel);
                        // An entry that resolves to the running executable is left for the delayed
                        // cmd step below.
                        if (f.Equals(Application.ExecutablePath, StringComparison.OrdinalIgnoreCase)) continue;
                        // Leftover .old copies from a locked-file install are removed too; errors
                        // are ignored so one stuck file does not stop the rest.
                        try { File.Delete(f); File.Delete(f + ".old"); } catch { }
                        // Walks upward from the file's folder and stops before reaching dir;
                        // Directory.Delete without recursion fails on a non-empty folder, which
                        // ends the walk. For dir C:\G and file C:\G\a\b\x.dll it tries C:\G\a\b,
                        // then C:\G\a.
                        for (string d = Path.GetDirectoryName(f); d.Length > dir.Length; d = Path.GetDirectoryName(d))
                            try { Directory.Delete(d); } catch { break; }
                    }
                }
                // uninstall.exe и опустевшую папку удалит cmd после паузы
                var psi = new ProcessStartInfo("cmd.exe", "/c timeout /t 2 /nobreak >nul & del /q \"" + Application.ExecutablePath + "\" & rd /q \"" + dir + "\"");
                // The command waits two seconds so this process can exit, deletes the executable,
                // then removes dir, which rd /q without /s does only if the folder is empty.
                psi.WindowStyle = ProcessWindowStyle.Hidden; psi.CreateNoWindow = true;
                Process.Start(psi);
                if (!silent) MessageBox.Show("Последний квартал удалён с компьютера.", "Удаление", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }
            catch (Exception ex)
            {
                if (!silent) MessageBox.Show(ex.Message, "Удаление не удалось", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        // ======= форма установки =======
        sealed class UiForm : Form
        {
            TextBox pathBox; CheckBox cbDesktop; CheckBox cbLaunch;
            /// <summary>
            /// done is set once Install is clicked; defaultDir is the fallback used when the path
            /// box is left blank.
            /// </summary>
            string defaultDir; bool done;

            public UiForm(string dir)
            {
                defaultDir = dir;
                Text = "Установка — Последний квартал";
                FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
                StartPosition = FormStartPosition.CenterScreen;
                ClientSize = new Size(460, 300);
                BackColor = Color.FromArgb(5, 6, 7);
                Font = new Font("Segoe UI", 9f);

                Label title = new Label
                {
                    Text = "Последний квартал " + Ver,
                    ForeColor = Color.FromArgb(242, 165, 65),
                    Font = new Font("Segoe UI", 16f, FontStyle.Bold),
                    AutoSize = true, Location = new Point(20, 16)
                };
                Label sub = new Label
                {
                    Text = "Нативная версия игры publisher.example для Windows.\nУстановка не требует прав администратора.",
                    ForeColor = Color.FromArgb(233, 227, 211),
                    AutoSize = true, Location = new Point(21, 52)
                };
                Label pathLabel = new Label
                {
                    Text = "Папка установки:",
                    ForeColor = Color.FromArgb(180, 175, 160),
                    AutoSize = true, Location = new Point(21, 108)
                };
                pathBox = new TextBox
                {
                    Text = dir, Width = 418, BackColor = Color.FromArgb(20, 20, 18),
                    ForeColor = Color.FromArgb(233, 227, 211), BorderStyle = BorderStyle.FixedSingle,
                    Location = new Point(21, 128)
                };
                cbDesktop = new CheckBox
                {
                    Text = "Ярлык на рабочем столе", ForeColor = Color.FromArgb(233, 227, 211),
                    AutoSize = true, Checked = true, Location = new Point(21, 160)
                };
                cbLaunch = new CheckBox
                {
                    Text = "Запустить игру после установки", ForeColor = Color.FromArgb(233, 227, 211),
                    AutoSize = true, Checked = true, Location = new Point(21, 184)
                };
                Button install = new Button
                {
                    Text = "Установить", DialogResult = DialogResult.OK, BackColor = Color.FromArgb(242, 165, 65),
                    ForeColor = Color.FromArgb(22, 20, 15), FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 10f, FontStyle.Bold), Size = new Size(200, 38), Location = new Point(21, 226)
                };
                install.FlatAppearance.BorderSize = 0;
                Button cancel = new Button
                {
                    Text = "Отмена", DialogResult = DialogResult.Cancel, BackColor = Color.FromArgb(40, 40, 40),
                    ForeColor = Color.FromArgb(233, 227, 211), FlatStyle = FlatStyle.Flat, Size = new Size(120, 38), Location = new Point(238, 226)
                };
                cancel.FlatAppearance.BorderSize = 0;
                Controls.AddRange(new Control[] { title, sub, pathLabel, pathBox, cbDesktop, cbLaunch, install, cancel });
                // Enter presses Install and Esc presses Cancel.
                AcceptButton = install; CancelButton = cancel;
                FormClosing += delegate { if (!done && DialogResult == DialogResult.Cancel) { } };
                // Closing the form ends Application.Run, after which Main returns 0 without
                // installing.
                cancel.Click += delegate { Close(); };
                install.Click += delegate
                {
                    done = true;
                    // A blank or whitespace-only path falls back to the directory the form was
                    // opened with.
                    string d = pathBox.Text.Trim(); if (d.Length == 0) d = defaultDir;
                    // Install runs synchronously on the UI thread, so the form is hidden while it
                    // works.
                    Hide();
                    int r = Program.Install(d, cbDesktop.Checked, cbLaunch.Checked);
                    // The confirmation appears only on success when the game was not launched.
                    if (r == 0 && !cbLaunch.Checked)
                        MessageBox.Show("Готово. Ярлыки: рабочий стол и меню «Пуск».", "Установка", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // The message loop ends whether the install succeeded or failed.
                    Application.Exit();
                };
            }
        }
    }
}

/*
 * Installs, updates and removes an app whose files ship as a zip embedded in this assembly, driven
 * by the window's buttons. On startup and after each action, RefreshState compares the install
 * folder's version.txt with the built-in Version constant to set the labels and show or hide the
 * uninstall button. Install stops the named processes, extracts the archive over the folder,
 * writes version.txt, and can add desktop and Programs-menu shortcuts. Uninstall stops the same
 * processes, removes the shortcuts and then deletes the whole folder. Errors in either action are
 * shown in LogText instead of propagating.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows;

namespace NoNameConf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Written to version.txt after a successful install and compared by plain string equality
        /// with ReadVersion, so any other text, including "?", offers an update.
        /// </summary>
        private const string Version = "1d.0.3";
        private const string ResourceName = "NoNameConf.payload.zip";

        /// <summary>
        /// Per-user folder under local app data. Uninstall deletes it recursively, so nothing else
        /// should be kept here.
        /// </summary>
        private static string InstallDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NoNameDrop");
        private static string ExePath => Path.Combine(InstallDir, "NoNameDropApp.exe");

        public MainWindow()
        {
            InitializeComponent();
            RefreshState();
        }

        private void RefreshState()
        {
            if (IsInstalled())
            {
                string cur = ReadVersion();
                StatusText.Text = "Установлено: v" + cur +
                                  (cur == Version ? " (актуальная)" : " — можно обновить до v" + Version);
                InstallBtn.Content = (cur == Version ? "Переустановить" : "Обновить до v" + Version);
                UninstallBtn.Visibility = Visibility.Visible;
            }
            else
            {
                StatusText.Text = "NoName Drop не установлен. Нажми «Установить».";
                InstallBtn.Content = "Установить v" + Version;
                UninstallBtn.Visibility = Visibility.Collapsed;
            }
        }

        private bool IsInstalled()
        {
            // Either marker counts, so a folder holding the exe but no version.txt still shows as
            // installed, with version "?".
            return File.Exists(Path.Combine(InstallDir, "version.txt")) || File.Exists(ExePath);
        }

        /// <summary>
        /// Matches by process name only, so same-named processes started from any folder are also
        /// killed. Kill failures are ignored, each wait is capped at 2.5 seconds, and every handle
        /// is disposed.
        /// </summary>
        private static void KillProcesses()
        {
            // Закрываем приложение и adb, чтобы не было «Отказано в доступе» / «Девайс занят»
            foreach (string name in new[] { "NoNameDropApp", "adb", "scrcpy" })
            {
                foreach (Process p in Process.GetProcessesByName(name))
                {
                    try { p.Kill(); p.WaitForExit(2500); } catch { } finally { p.Dispose(); }
                }
            }
        }

        private string ReadVersion()
        {
            try
            {
                string f = Path.Combine(InstallDir, "version.txt");
                // A missing file and a read failure both give "?". Trim drops surrounding
                // whitespace such as a trailing newline.
                return File.Exists(f) ? File.ReadAllText(f).Trim() : "?";
            }
            catch { return "?"; }
        }

        // ---------- Установка / обновление ----------
        private void Install_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                LogText.Text = "Закрываю запущенные процессы...";
                KillProcesses();
                // Blocks the UI thread for 600 ms after the kills and before any file is
                // overwritten.
                System.Threading.Thread.Sleep(600);

                Directory.CreateDirectory(InstallDir);
                ExtractPayload();
                // Written only after extraction succeeds, so a failed extract leaves the previous
                // version.txt in place.
                File.WriteAllText(Path.Combine(InstallDir, "version.txt"), Version);

                // IsChecked is a nullable bool, so an unchecked or indeterminate box both skip the
                // shortcuts.
                if (ShortcutsCheck.IsChecked == true)
                {
                    string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    CreateShortcut(Path.Combine(desktop, "NoName Drop.lnk"));
                    string programs = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "NoName Drop");
                    Directory.CreateDirectory(programs);
                    CreateShortcut(Path.Combine(programs, "NoName Drop.lnk"));
                }

                LogText.Text = "Готово. Установлено в: " + InstallDir;
                RefreshState();
            }
            catch (Exception ex)
            {
                LogText.Text = "Ошибка установки: " + ex.Message +
                              "\nЗакрой NoName Drop (и adb) и нажми «Обновить» ещё раз.";
            }
        }

        private void ExtractPayload()
        {
            using (Stream zip = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
            {
                // The manifest stream is null when no embedded resource has exactly this name.
                if (zip == null) throw new Exception("Не найден встроенный архив приложения");
                // Existing files are replaced, but files in the folder that are not in the archive
                // stay.
                ZipFile.ExtractToDirectory(zip, InstallDir, true); // overwrite
            }
        }

        // Ярлык через IWshShell (dynamic — без COM-референса)
        private void CreateShortcut(string lnkPath)
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            // If the WScript.Shell COM class is unavailable, no shortcut is made and the install
            // still reports success.
            if (t == null) return;
            dynamic shell = Activator.CreateInstance(t);
            dynamic sc = shell.CreateShortcut(lnkPath);
            sc.TargetPath = ExePath;
            sc.WorkingDirectory = InstallDir;
            sc.IconLocation = ExePath;
            sc.Description = "NoName Drop — передача файлов и зеркало по USB";
            sc.Save();
        }

        private void Uninstall_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                KillProcesses();
                System.Threading.Thread.Sleep(500);
                RemoveShortcuts();
                // Shortcuts are already gone at this point. If a locked file stops the recursive
                // delete, the catch reports it.
                if (Directory.Exists(InstallDir)) Directory.Delete(InstallDir, true);
                LogText.Text = "NoName Drop удалён.";
                RefreshState();
            }
            catch (Exception ex)
            {
                LogText.Text = "Ошибка удаления: " + ex.Message;
            }
        }

        private void RemoveShortcuts()
        {
            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                TryDelete(Path.Combine(desktop, "NoName Drop.lnk"));
                TryDelete(Path.Combine(programs, "NoName Drop", "NoName Drop.lnk"));
                // This location is never written by Install, but it is still cleaned up.
                TryDelete(Path.Combine(programs, "NoName Drop.lnk"));
                string pdir = Path.Combine(programs, "NoName Drop");
                // The Programs subfolder is removed only when it is empty.
                if (Directory.Exists(pdir) && Directory.GetFileSystemEntries(pdir).Length == 0)
                    Directory.Delete(pdir);
            }
            catch { }
        }

        private static void TryDelete(string path)
        {
            // Errors are ignored, so one failed delete does not stop the remaining ones.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}

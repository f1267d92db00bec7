/*
 * Hosts the launcher window and runs a one-pass self-update of the child program. The constructor
 * first kills other executables from the base directory and other launcher instances. Once the
 * control is loaded, the Loaded handler reads the installed child's file version, or uses a
 * placeholder when the file is absent. A new thread then fetches the GitHub releases, downloads
 * and unpacks a newer build through ProcessController, and ends in ShutdownApp, which starts the
 * child and kills this process. The UI thread and that worker thread share _versionNow and
 * _oldVersionExist, and all UI changes made from the worker go through the application dispatcher.
 */
using BraveTor.Github;
using BraveTor.Launcher.Model;
using BraveTor.Launcher.Shared.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BraveTor.Launcher.Shared
{
    /// <summary>
    /// Interaction logic for LauncherControl.xaml
    /// </summary>
    public partial class LauncherControl : UserControl
    {
        #region Fields
        /// <summary>
        /// Absolute path of the child executable in the launcher's base directory. It is used both
        /// to read the installed version and to start the child.
        /// </summary>
        private static string childFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BraveTor.exe");
        /// <summary>
        /// Guards OnContentRendered so the worker thread is started at most once, even if Loaded
        /// fires again.
        /// </summary>
        private bool _shown = false;
        /// <summary>
        /// True when the child executable exists, or after an update completes. StartProcess
        /// launches the child only when this is set.
        /// </summary>
        private bool _oldVersionExist = false;
        private ProcessController _processController = null;
        /// <summary>
        /// Installed version of the child; Run compares it against the releases found online.
        /// </summary>
        private VersionStruct _versionNow;

        private string _repoName = null;
        private Window _window = null;
        /// <summary>
        /// When true, the child is checked and updated but never started.
        /// </summary>
        private bool _withoutRun = false;
        #endregion

        /// <summary>
        /// _repoName is assigned before KillExistingProcess because that method reads it to choose
        /// the launcher process name. Killing happens before InitializeComponent, so it runs even
        /// before the UI exists.
        /// </summary>
        public LauncherControl(string repoName, Window window, bool withoutRun)
        {
            _repoName = repoName;
            _window = window;
            _withoutRun = withoutRun;

            KillExistingProcess();
            InitializeComponent();


            // Only the beta repository name makes tbWesjaSerwisowa visible; any other name leaves
            // it as declared in XAML.
            if (repoName == "BraveTorVersionBETA")
                tbWesjaSerwisowa.Visibility = Visibility.Visible;

            this.Loaded += LauncherControl_Loaded;
        }

        /// <summary>
        /// Runs on the UI thread: creates the ProcessController, picks the starting version, shows
        /// it, then hands off to the worker thread. On any exception the update is skipped and
        /// ShutdownApp runs on a new thread, so its 20-second sleep does not freeze the UI.
        /// </summary>
        public void LauncherControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                _processController = new ProcessController(childFileName);
                _oldVersionExist = _processController.CheckIfFileExist();

                // With no child file, the placeholder version 0.0.A (Number 1, Month 0, Year 0)
                // becomes the baseline that Run compares the releases against.
                if (!_oldVersionExist)
                {
                    Logger.WriteLine($"CheckIfFileExist = true");
                    _versionNow = new VersionStruct()
                    {
                        Number = 1,
                        Month = 0,
                        Year = 0,
                        VersionString = "0.0.A"
                    };
                }
                else
                {
                    Logger.WriteLine($"CheckIfFileExist = false");
                    // Reads the version from the child executable's file version resource.
                    _processController.GetProgramVersion(out _versionNow);
                }

                Logger.WriteLine($"_versionNow = {_versionNow.VersionString}");
                if (_oldVersionExist)
                {
                    // Underscores in the version string are shown as dots, e.g. 1_2_3 is displayed
                    // as 1.2.3. Nothing is shown when no child exists.
                    tb_version.Content = _versionNow.VersionString.Replace('_', '.');
                }

                OnContentRendered();
            }
            catch (Exception ex)
            {
                Logger.WriteLine($"Catch Exception {ex.Message} \n {ex.StackTrace}");
                new Thread(() =>
                {
                    ShutdownApp();
                }).Start();
            }
        }

        /// <summary>
        /// The thread is created without IsBackground, so it is a foreground thread and keeps the
        /// process alive until Run ends in ShutdownApp's Kill.
        /// </summary>
        protected void OnContentRendered()
        {
            if (_shown)
            {
                return;
            }

            _shown = true;
            new Thread(() =>
            {
                Run();
            }).Start();
        }

        /// <summary>
        /// Worker-thread body: downloads the release list and asks FindHighter for the best version
        /// relative to _versionNow, passing 1 as the last argument. It updates only when the result
        /// compares unequal to _versionNow. Every path, including an exception, ends in
        /// ShutdownApp, which terminates the process.
        /// </summary>
        private void Run()
        {
            try
            {
                List<TagModel> releseVersionProgram;
                Rest service = DownloadVersionHistory(out releseVersionProgram);
                VersionStruct newVersion = service.FindHighter(_versionNow, releseVersionProgram, 1);

                if (newVersion != _versionNow)
                {
                    UpdateToNewVersion(newVersion);
                }
                else
                {
                    Logger.WriteLine("Not detect new version");
                }

                ShutdownApp();
            }
            catch (Exception ex)
            {
                Logger.WriteLine($"Catch Exception {ex.Message} \n {ex.StackTrace}");
                ShutdownApp();
            }
        }

        /// <summary>
        /// Starts the child if allowed, queues the preparing-environment panel on the dispatcher,
        /// then sleeps 20 seconds and kills the current process. It must run off the UI thread,
        /// because sleeping there would block the queued UI change from ever showing.
        /// </summary>
        private void ShutdownApp()
        {
            StartProcess();
            Logger.WriteLine("Shutdown program PrzyjaznaFakutra.Launcher");

            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
              new Action(() =>
              {
                  tb_info.Content = "Trwa przygotowanie środowiska...";
                  GridUpade.Visibility = Visibility.Visible;
                  img_download.Visibility = Visibility.Collapsed;
                  tb_proc.Visibility = Visibility.Collapsed;
              }));

            Thread.Sleep(20000);
            // Kill ends the process without the normal WPF shutdown, so no code after this line
            // runs.
            Process.GetCurrentProcess().Kill();
        }

        private void StartProcess()
        {
            try
            {
                // Skipped when no child is present (for example, a first install whose download
                // failed) or when the control was created with withoutRun.
                if (_oldVersionExist && _withoutRun == false)
                {
                    Logger.WriteLine("Start process PrzyjaznaFakutra.exe");
                    // The child is started with a fixed command-line argument; a start failure is
                    // only logged.
                    Process.Start(childFileName, "LWmpfsInZG");
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine($"Catch Exception {ex.Message} \n {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Shows the download banner, then downloads and unpacks the release's zip assets,
        /// reporting progress in tb_proc, and finally updates the database. On a timeout it returns
        /// early and leaves _oldVersionExist unchanged, so ShutdownApp starts the child only if one
        /// already existed.
        /// </summary>
        private void UpdateToNewVersion(VersionStruct newVersion)
        {
            Logger.WriteLine($"Detect new version {newVersion.VersionString}");

            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
              new Action(() =>
              {
                  GridUpade.Visibility = Visibility.Visible;
                  tb_info.Content = $"Trwa pobieranie nowej wersji {newVersion.VersionString.Replace('_', '.')} ...";

              }));

            if (!_processController
                .DownloadAndInstallNewVersion(newVersion.TagModel, tb_proc))
                return;

            UpdateDatabase();

            // Marks a child as present so ShutdownApp launches the freshly installed build.
            _oldVersionExist = true;
        }

        /// <summary>
        /// The database step runs only if the database file exists; a missing file is just logged.
        /// </summary>
        private void UpdateDatabase()
        {
            if (_processController.CheckIfDbExist())
            {
                Logger.WriteLine("CheckIfDbExist() = true");
                _processController.UpdateDatabase();
            }
            else
            {
                Logger.WriteLine("CheckIfDbExist() = false");
            }
        }

        /// <summary>
        /// Queries the GitHub releases endpoint for _repoName and keeps only releases whose Name
        /// starts with the fixed prefix. The same Rest instance is returned so Run can call
        /// FindHighter on it.
        /// </summary>
        private Rest DownloadVersionHistory(out List<TagModel> releseVersionProgram)
        {
            Rest service = new Rest();
            List<TagModel> releseVersion = service.Get($"https://api.github.com/repos/BraveTor/{_repoName}/releases");
            releseVersionProgram = releseVersion.Where(t => t.Name.StartsWith("BraveTorDesktopApp")).ToList();
            Logger.WriteLine($"releseVersionProgram is {releseVersionProgram.Count} where Name.StartsWith(\"BraveTorDesktopApp\")");

            return service;
        }

        /// <summary>
        /// Each .exe in the base directory other than the launcher is matched by process name (its
        /// file name without extension), and every matching process except the current one is
        /// killed. Then other launcher instances are killed, using the .Beta name for the beta
        /// repository. Only the second part is wrapped in try/catch.
        /// </summary>
        private void KillExistingProcess()
        {
            foreach (String f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                string fWithoutExe = Path.GetFileNameWithoutExtension(f);
                // EndsWith here is case-sensitive, so a file with an upper-case .EXE extension is
                // not matched.
                if (f.EndsWith(".exe") && fWithoutExe != "BraveTor.Launcher")
                {
                    Logger.WriteLine($"Detect exe files {f} - try kill if Execute");
                    var processes = Process.GetProcessesByName(fWithoutExe);
                    foreach (Process p in processes)
                    {
                        if (p.Id != Process.GetCurrentProcess().Id)
                            p.Kill();
                    }
                }
            }

            try
            {
                string appLauncher = "BraveTor.Launcher";
                if (_repoName == "BraveTorVersionBETA")
                    appLauncher += ".Beta";

                Process[] launchers = Process.GetProcessesByName(appLauncher);
                foreach (Process launcher in launchers)
                {
                    if (launcher.Id != Process.GetCurrentProcess().Id)
                    {
                        launcher.Kill();
                    }
                }
            }
            catch { }
        }

        private void btMinimalize_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.MainWindow.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Shutdown is requested and the process is then killed at once, so the worker thread and
        /// any pending ShutdownApp sleep cannot keep it running.
        /// </summary>
        private void btExit_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
            Process.GetCurrentProcess().Kill();
        }
    }
}

/*
 * Performs the launcher's file, process and database operations on the child program. It checks
 * whether the child and the database exist, reads the child's version, downloads release zip
 * assets with an inactivity timeout, unpacks them through Zip, and sets a flag in the local SQLite
 * database. Methods that return ProcessController return this so calls can be chained. The
 * download routine blocks its calling thread while polling _downloadEnd, which the WebClient
 * completion event sets from another thread.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BraveTor.Launcher.Model;

namespace BraveTor.Launcher.Shared
{
    public class ProcessController
    {
        public ProcessController(string childFileName)
        {
            _childFileName = childFileName;
        }

        /// <summary>
        /// Kills every process named BraveTor, with no exception for the current process.
        /// </summary>
        public ProcessController Kill()
        {
            var processes = Process.GetProcessesByName("BraveTor");
            foreach (Process p in processes)
            {
                p.Kill();
            }
            return this;
        }

        /// <summary>
        /// Set only by a successful download-completion event and reset before each zip asset; the
        /// waiting loop polls it.
        /// </summary>
        bool _downloadEnd = false;
        string _childFileName;

        public bool CheckIfFileExist()
        {
            return File.Exists(_childFileName);
        }

        public bool CheckIfDbExist()
        {
            // A relative path, so it resolves against the current working directory, not the base
            // directory.
            if (File.Exists("PFstorage.db"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads FileVersion from the child's version resource and converts it with
        /// VersionStruct.CreateFromFile; the result comes back through the out parameter.
        /// </summary>
        public ProcessController GetProgramVersion(out VersionStruct version)
        {
            string versionString = FileVersionInfo.GetVersionInfo(_childFileName).FileVersion;
            version = VersionStruct.CreateFromFile(versionString, null);

            return this;
        }

        /// <summary>
        /// Handles each asset whose name ends in .zip, in order: downloads it into memory, waits
        /// for completion or the deadline, writes it next to the launcher, unpacks it with Zip and
        /// deletes the archive. Non-zip assets are skipped, and the method returns true when there
        /// are none. A timeout cancels that download and returns false, leaving any earlier zips
        /// already unpacked.
        /// </summary>
        public bool DownloadAndInstallNewVersion(TagModel tagModel, Label tbUpdateInfo)
        {
            Logger.WriteLine($"Start DownloadAndInstallNewVersion {tagModel.Name}");
            foreach (Asset asset in tagModel.Assets)
            {
                string fileName = asset.Name;
                if (fileName.EndsWith(".zip"))
                {
                    Logger.WriteLine($"Start DownloadAndInstallNewVersion file {fileName}");
                    _downloadEnd = false;
                    // The first progress event must arrive within 30 seconds. Each later event
                    // moves the deadline to 10 seconds from now, so the limit measures inactivity,
                    // not total download time.
                    DateTime abortStamp = DateTime.Now.AddSeconds(30);
                    List<byte> data = new List<byte>();

                    int Procent = 0;
                    string FilePath = Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory), fileName);
                    var client = new WebClient();
                    client.DownloadProgressChanged += (sender, e) =>
                    {
                        abortStamp = DateTime.Now.AddSeconds(10);
                        // Logs and updates the label only after a rise of more than 2 points; e.g.
                        // after 10% the next report comes at 13% or later.
                        if (e.ProgressPercentage > Procent + 2)
                        {
                            Logger.WriteLine($"Event DownloadProgressChanged ({e.ProgressPercentage}%)");

                            Procent = e.ProgressPercentage;
                            // Sizes use integer division by 1,000,000, so 2,500,000 bytes is shown
                            // as 2MB.
                            SetValueTextBox(tbUpdateInfo, $" Pobrano {e.BytesReceived / 1000000}/{e.TotalBytesToReceive / 1000000}MB ({e.ProgressPercentage}%)");
                        }
                    };

                    client.DownloadDataCompleted += (sender, e) =>
                    {
                        // On error _downloadEnd stays false, so the loop below waits until the
                        // deadline and the asset is then treated as timed out.
                        if (e.Error == null)
                        {
                            Logger.WriteLine("Event DownloadDataCompleted");
                            data = e.Result.ToList();
                            _downloadEnd = true;
                        }
                        else
                        {
                            Logger.WriteLine($"Event DownloadDataCompleted - handle error {e.Error.Message}");
                        }
                    };

                    Logger.WriteLine($"DownloadDataAsync {asset.BrowserDownloadUrl}");
                    client.DownloadDataAsync(new Uri(asset.BrowserDownloadUrl));

                    // Polls every half second on the calling thread. Progress text still appears
                    // because SetValueTextBox queues it to the UI thread.
                    while (_downloadEnd == false && DateTime.Now < abortStamp)
                    {
                        Thread.Sleep(500);
                        Logger.WriteLine("Control _downloadEnd and abortStamp");
                    }
                    Logger.WriteLine("[END] Control _downloadEnd and abortStamp");

                    if(_downloadEnd == true)
                    {
                        Logger.WriteLine("Write data to file by stream");
                        // The whole archive is held in memory until it is written here.
                        File.WriteAllBytes(FilePath, data.ToArray());

                        Logger.WriteLine($"Zip({FilePath}).Make()");
                        Zip zip = new Zip(FilePath);
                        zip.Make("");

                        Logger.WriteLine($"File.Delete({FilePath})");
                        File.Delete(FilePath);
                    }
                    else
                    {
                        Logger.WriteLine($"Timeout when download data {asset.BrowserDownloadUrl}");
                        client.CancelAsync();
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Queues the label change on the UI thread and returns without waiting for it to run.
        /// </summary>
        private void SetValueTextBox(Label tb, string value)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
              new Action(() =>
              {
                  tb.Content = value;
              }));
        }
        /// <summary>
        /// Sets FirstRun to 1 on every row of the user table in PFstorage.db, opened relative to
        /// the working directory. Errors are logged and swallowed, and the method returns this.
        /// </summary>
        public ProcessController UpdateDatabase()
        {
            try
            {
                using (SQLiteConnection myConnection = new SQLiteConnection("Data Source=PFstorage.db;Version=3;"))
                {
                    SQLiteCommand myCommandSetFirstRun = new SQLiteCommand(@"Update [user] SET [FirstRun] = 1");
                    myCommandSetFirstRun.Connection = myConnection;
                    myConnection.Open();
                    myCommandSetFirstRun.ExecuteNonQuery();
                    myConnection.Close();
                }
            }
            catch(Exception ex)
            {
                Logger.WriteLine($"Catch Exception {ex.Message} \n {ex.StackTrace}");
            }

            return this;
        }
    }
}

/*
 * Writes each message with a time prefix to the console and appends it to a per-run log file under
 * the temp folder's BraveTor\BraveTor.Launcher directory. Any exception is swallowed, so a logging
 * call never throws.
 */
using System;
using System.IO;

namespace BraveTor.Launcher.Shared
{
    internal static class Logger
    {
        /// <summary>
        /// A new GUID for each process, so every run writes to its own log file.
        /// </summary>
        static string FileName = Guid.NewGuid().ToString();
        static bool FirstLog = true;
        static public void WriteLine(string message)
        {
            try
            {
                message = $"[{DateTime.Now.ToLongTimeString()}] {message}";
                Console.WriteLine(message);

                string path = Path.Combine(Path.GetTempPath(), "BraveTor");
                // The directories are created only on the first call; later calls build the same
                // path and just append to the file.
                if (FirstLog)
                {
                    FirstLog = false;
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    path = Path.Combine(path, "BraveTor.Launcher");
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }

                    path = Path.Combine(path, FileName);
                }
                else
                {
                    path = Path.Combine(path, "BraveTor.Launcher", FileName);
                }
                File.AppendAllText(path, message + Environment.NewLine);
            }
            catch { }
        }
    }
}

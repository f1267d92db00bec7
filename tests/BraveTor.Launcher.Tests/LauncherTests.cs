/*
 * Tests the launcher's local side: reading the installed version from a program file, extracting
 * an update zip over installed files, and setting the FirstRun flag in a local SQLite database.
 * Each test works in its own new temporary folder.
 */
using BraveTor.Launcher.Model;
using BraveTor.Launcher.Shared;
using System;
using System.Data.SQLite;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace BraveTor.Launcher.Tests
{
    public class LauncherTests
    {
        static string NewFolder()
        {
            // A GUID name keeps folders of repeated or parallel runs apart. Nothing here deletes
            // them afterwards.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void InstalledVersionIsReadFromTheProgramsFileVersion()
        {
            VersionStruct version;
            // Points at the test assembly itself, so the expected 2019.10.2 must match what
            // GetProgramVersion reads from that file.
            new ProcessController(typeof(LauncherTests).Assembly.Location).GetProgramVersion(out version);

            Assert.Equal(2019, version.Year);
            Assert.Equal(10, version.Month);
            Assert.Equal(2, version.Number);
            Assert.Equal("2019_10_B", version.VersionString);
            // A path inside a new, empty folder must report the program as missing.
            Assert.False(new ProcessController(Path.Combine(NewFolder(), "BraveTor.exe")).CheckIfFileExist());
        }

        [Fact]
        public void InstallReplacesTheInstalledFilesWithTheZipsOwn()
        {
            string folder = NewFolder();
            string zipPath = Path.Combine(folder, "BraveTor.zip");
            using (ZipArchive archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                using (StreamWriter writer = new StreamWriter(archive.CreateEntry("BraveTor.exe").Open()))
                    writer.Write("new");
                using (StreamWriter writer = new StreamWriter(archive.CreateEntry("lib/a.dll").Open()))
                    writer.Write("a");
            }
            // The old file is written after the archive exists, so extraction must overwrite it.
            // The lib/ entry checks that sub-folders get created.
            File.WriteAllText(Path.Combine(folder, "BraveTor.exe"), "old program");

            new Zip(zipPath).Make("");

            Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "BraveTor.exe")));
            Assert.Equal("a", File.ReadAllText(Path.Combine(folder, "lib", "a.dll")));
        }

        [Fact]
        public void DatabaseIsMarkedAsRunWhereItExists()
        {
            string before = Environment.CurrentDirectory;
            try
            {
                // The database's relative path resolves against the current directory. The test
                // therefore switches to an empty folder and restores the previous one in finally.
                Environment.CurrentDirectory = NewFolder();
                ProcessController processController = new ProcessController("BraveTor.exe");
                Assert.False(processController.CheckIfDbExist());

                using (SQLiteConnection connection = new SQLiteConnection("Data Source=PFstorage.db;Version=3;"))
                {
                    connection.Open();
                    // The table is built by hand with FirstRun set to 0, so reading 1 later proves
                    // that UpdateDatabase wrote it.
                    new SQLiteCommand("CREATE TABLE [user] ([FirstRun] INTEGER)", connection).ExecuteNonQuery();
                    SQLiteCommand insert = new SQLiteCommand("INSERT INTO [user] ([FirstRun]) VALUES (@firstRun)", connection);
                    insert.Parameters.AddWithValue("@firstRun", 0);
                    insert.ExecuteNonQuery();
                }

                Assert.True(processController.CheckIfDbExist());
                processController.UpdateDatabase();

                using (SQLiteConnection connection = new SQLiteConnection("Data Source=PFstorage.db;Version=3;"))
                {
                    connection.Open();
                    // SQLite returns INTEGER values as long, hence 1L; a boxed int 1 would not be
                    // equal.
                    Assert.Equal(1L, new SQLiteCommand("SELECT [FirstRun] FROM [user]", connection).ExecuteScalar());
                }
            }
            finally
            {
                Environment.CurrentDirectory = before;
            }
        }
    }
}

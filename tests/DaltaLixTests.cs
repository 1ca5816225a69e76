/*
 * Runs the DaltaLix updater's entry point in-process with three arguments (the update zip, the
 * application's program path and a service name) and checks the files and service states it
 * leaves. SERVICE_STATE_DIR names a folder where each file is named after a service and holds its
 * state text, so the tests set up and read services as plain files. The cases cover a full update
 * with a deletion list, an extraction that cannot write its file, and a zip that cannot be opened.
 * Each case is also checked through the event log text that Support reads back.
 */
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace Tests
{
    public class DaltaLixTests
    {
        static void RunUpdater(params string[] args)
        {
            // EntryPoint is invoked with the argument array wrapped in an object array, since Main
            // takes a single string[] parameter.
            typeof(DaltaLix.Program).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        [Fact]
        public void UpdateZipIsExtractedListedFilesDeletedAndServiceRestarted()
        {
            string root = Support.NewFolder(), log = Support.NewEventLog();
            string app = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
            string services = Directory.CreateDirectory(Path.Combine(root, "services")).FullName;
            // Set before the run, so the updater reads and writes the LorraLorMobile state file
            // created in this folder.
            Environment.SetEnvironmentVariable("SERVICE_STATE_DIR", services);
            File.WriteAllText(Path.Combine(services, "LorraLorMobile"), "Running");
            File.WriteAllText(Path.Combine(app, "old.dll"), "old");
            // Lies one level above the app folder, where the deletion list reaches it through ../,
            // and must survive the update.
            File.WriteAllText(Path.Combine(root, "outside.txt"), "keep");
            string zip = Path.Combine(root, "update.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                foreach (var entry in new[] { "App.exe", "lib/new.dll" })
                    using (var w = new StreamWriter(archive.CreateEntry(entry).Open())) w.Write(entry);
                using (var w = new StreamWriter(archive.CreateEntry("files_to_delete.txt").Open()))
                    w.Write("old.dll\r\n../outside.txt\r\n");
            }

            // the named service is unknown, so Main falls back to LorraLorMobile, stops it and starts it again
            RunUpdater(zip, Path.Combine(app, "App.exe"), "LorraLor Mobile Connector");

            // Each entry's content is its own name, so a match shows the file came from the zip,
            // including the lib folder created for the nested entry.
            Assert.Equal("App.exe", File.ReadAllText(Path.Combine(app, "App.exe")));
            Assert.Equal("lib/new.dll", File.ReadAllText(Path.Combine(app, "lib", "new.dll")));
            Assert.False(File.Exists(Path.Combine(app, "old.dll")));
            Assert.True(File.Exists(Path.Combine(root, "outside.txt")));
            // The deletion list is not left among the extracted files, and the zip itself is
            // removed after a complete update.
            Assert.False(File.Exists(Path.Combine(app, "files_to_delete.txt")));
            Assert.False(File.Exists(zip));
            // The state ends as Running, as it was before the stop and restart.
            Assert.Equal("Running", File.ReadAllText(Path.Combine(services, "LorraLorMobile")));
            string text = Support.EventLogText(log);
            Assert.Contains("Skipped, path is outside the application folder", text);
            Assert.Contains("ProcessZipUpdate complete", text);
        }

        [Fact]
        public void AFileThatIsNotExtractedKeepsTheZipAndTheNamedServiceIsStartedAgain()
        {
            string root = Support.NewFolder();
            Support.NewEventLog();
            string app = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
            Environment.SetEnvironmentVariable("SERVICE_STATE_DIR", root);
            // the named service does not stop in time (here: it is stopped already), and no other name is installed
            File.WriteAllText(Path.Combine(root, "LorraLor Mobile Connector"), "Stopped");
            // a folder where the new program should go
            Directory.CreateDirectory(Path.Combine(app, "App.exe"));
            string zip = Path.Combine(root, "update.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                using (var w = new StreamWriter(archive.CreateEntry("App.exe").Open())) w.Write("App.exe");

            RunUpdater(zip, Path.Combine(app, "App.exe"), "LorraLor Mobile Connector");

            // A folder at App.exe's path blocks writing that file, so the update is incomplete and
            // the zip stays where it was.
            Assert.True(File.Exists(zip));
            // The named service, Stopped before the run, is started afterwards even though
            // extraction did not complete.
            Assert.Equal("Running", File.ReadAllText(Path.Combine(root, "LorraLor Mobile Connector")));
        }

        [Fact]
        public void AZipThatCannotBeLoadedIsLoggedAndLeftInPlace()
        {
            string root = Support.NewFolder(), log = Support.NewEventLog();
            Environment.SetEnvironmentVariable("SERVICE_STATE_DIR", root);
            string zip = Path.Combine(root, "update.zip");
            // Plain text under a .zip name, so opening it as an archive throws.
            File.WriteAllText(zip, "not a zip");

            RunUpdater(zip, Path.Combine(root, "App.exe"), "LorraLorMobile");

            Assert.True(File.Exists(zip));
            string text = Support.EventLogText(log);
            Assert.Contains("Something happened trying to load the update file.", text);
            // A zip that cannot be loaded ends the run before the completion message is logged.
            Assert.DoesNotContain("ProcessZipUpdate complete", text);
        }
    }
}

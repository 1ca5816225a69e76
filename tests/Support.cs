using System;
using System.IO;
using System.Linq;
using Xunit;

// The tests change environment settings (the EventLog folder, the service state folder): run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class Support
    {
        // GenericForm logs to C:\genericformslog.txt and C:\gf_errors.txt: under MONO_IOMAP that is the folder C: of the working folder.
        static Support()
        {
            Directory.CreateDirectory("C:");
        }

        // The root of the checkout (the tests run from tests/bin/Debug/net48).
        public static readonly string RepoRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

        // A new empty folder for one test.
        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lm-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Closes every modal dialog of this thread (message boxes, MessageForm) soon after it opens, as a user would.
        public static System.Windows.Forms.Timer CloseDialogs()
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (var dialog in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().Where(f => f.Modal).ToList())
                    dialog.Close();
            };
            timer.Start();
            return timer;
        }

        // Points Mono's EventLog at a new folder (MONO_EVENTLOG_TYPE=local:DIR) and returns it.
        public static string NewEventLog()
        {
            string dir = NewFolder();
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + dir);
            return dir;
        }

        // The text of every entry written to that EventLog folder, oldest first.
        public static string EventLogText(string dir)
        {
            return string.Join("\n", Directory.GetFiles(dir, "*.log", SearchOption.AllDirectories)
                .OrderBy(f => File.GetLastWriteTimeUtc(f)).ThenBy(f => int.Parse(Path.GetFileNameWithoutExtension(f)))
                .Select(File.ReadAllText));
        }
    }
}

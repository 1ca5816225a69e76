/*
 * Stops a Windows service, applies a zip update into the folder of a given executable, then starts
 * the service again. Main checks for three arguments and stops the service by the given name,
 * trying two alternative names for one particular service name. For a .zip extension it hands off
 * to ProcessZipUpdate. That method extracts every entry other than those whose file name matches
 * the executable's, extracts the matching ones last, removes the files listed in
 * files_to_delete.txt that resolve inside the application folder, and deletes the zip only if no
 * extraction failed. Progress and errors go to the Windows Application event log through WriteInfo
 * and WriteError.
 */
using EACompression;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;

namespace DaltaLix
{
    class Program
    {
        // parameter 1 = zip update file to extract
        // parameter 2 = full path to the application executable
        // parameter 3 = service name to stop and restart
        private static string logFile = "updater_log.txt";
        
        static void Main(string[] arguments)
        {
            // With fewer than three arguments, or with any of the first three null, only an error
            // entry is written and no service is touched.
            if (arguments.Length < 3 || arguments[0] == null || arguments[1] == null || arguments[2] == null)
            {
                WriteError("Nothing to update here... Exiting..");
            }
            else
            {
                // namedService keeps the service named on the command line, so it can become the
                // one restarted when neither alternative name stops.
                var service = new Service(@arguments[2]);
                var namedService = service;
                    
                // The two alternative names are tried, in order, only for this one display name.
                // For any other name a failed stop is logged, the update goes ahead anyway, and
                // Start is later called on that same name.
                if (!service.Stop() && arguments[2] == "LorraLor Mobile Connector")
                {
                    service = new Service("LorraLorMobile");
                    
                    if (!service.Stop())
                    {
                        WriteInfo("Service doesn't seem to be called LorraLorMobile");
                        service = new Service("LorraLor Mobile");
                        // When no other name stops either, the named service is the one started again.
                        if (!service.Stop())
                            service = namedService;
                    }
                }

                try
                {
                    if (File.Exists(logFile))
                        File.Delete(logFile);
                }
                catch (Exception)
                {
                }
                
                // ToUpper makes the match case-insensitive, so "update.Zip" is processed. Any
                // other extension skips the update, but the service is still started below.
                switch (Path.GetExtension(arguments[0]).ToUpper())
                {
                    case ".ZIP":
                        WriteInfo("Processing a .ZIP update with " + arguments[0]);
                        ProcessZipUpdate(arguments[0], arguments[1]);
                        break;
                }

                // Start is called on whichever Service object the stop logic settled on, even when
                // ProcessZipUpdate returned early.
                service.Start();
            }
        }

        static void ProcessZipUpdate(string zipFile, string appPath)
        {
            // All extraction and deletion are relative to the executable's directory; for example,
            // C:\App\app.exe gives C:\App.
            string appFolder = Path.GetDirectoryName(appPath);
            
            System.Threading.Thread.Sleep(2000);

            ZipArchive za = new ZipArchive("EACOMPRESSION-LICENSE-KEY-PLACEHOLDER");
            
            WriteInfo("Loading zip file");
            try
            {
                // If the load fails, the method returns at once, so nothing is extracted, the
                // delete list is not read and the zip stays in place.
                za.Load(zipFile);
            }
            catch (Exception e)
            {
                WriteError("Something happened trying to load the update file." + e.ToString());
                return;
            }

            // Holds the indexes of entries whose file name, with the folder part ignored, equals
            // the executable's file name, compared case-sensitively. These entries are extracted
            // only after all the others.
            List<int> exeFileLocations = new List<int>();
            // Set when a file is not extracted: the update zip is then kept, so the update can be run again.
            bool extractFailed = false;
            
            try
            {
                WriteInfo("Extracting files, a total of: " + za.Files.Length + " were found");

                for (int i = 0; i < za.Files.Length; i++)
                {
                    WriteInfo("Current file: " + i + " - " + za.Files[i].FullName);
                    if (Path.GetFileName(za.Files[i].FullName).Equals(Path.GetFileName(appPath)))
                    {
                        exeFileLocations.Add(i);
                        WriteInfo("Added to exe list");
                    }
                    else
                    {
                        // This call has no try of its own: an exception jumps to the outer catch,
                        // which abandons the remaining entries, including every executable entry.
                        za.ExtractTo(za.Files[i], "", @appFolder, true, true);
                        WriteInfo("File extracted OK");
                    }
                }

                WriteInfo("Finished extracting non .exe files");
                if (exeFileLocations.Count != 0)
                {
                    // Each executable entry has its own try, so a failure on one is logged and the
                    // loop moves on to the next.
                    foreach (var fileIndex in exeFileLocations)
                    {
                        try
                        {
                            za.ExtractTo(za.Files[fileIndex], "", @appFolder, true, true);
                            WriteInfo(za.Files[fileIndex].FullName + " extracted");
                        }
                        catch (Exception)
                        {
                            WriteError("Error extracting " + za.Files[fileIndex].FullName);
                            extractFailed = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Reached when listing or extracting a non-executable entry throws.
                WriteError("Reboot required\r\n" + e.ToString());
                extractFailed = true;
            }

            // The delete list is handled even after a failed extraction. Because it is read from
            // the application folder after extraction, a files_to_delete.txt extracted there from
            // the zip is acted on in this same run.
            if (File.Exists(@appFolder + Path.DirectorySeparatorChar + "files_to_delete.txt"))
            {
                WriteInfo("There are files to delete - processing list");

                string filenameToDelete;

                StreamReader reader = new StreamReader(@appFolder + Path.DirectorySeparatorChar + "files_to_delete.txt");
                // Each line is taken as a path relative to the application folder. A line such as
                // "..\other.dll" resolves outside the folder and is skipped. An empty line
                // resolves to the folder itself, which File.Exists reports as missing, so it is
                // logged as "Not Found".
                while ((filenameToDelete = reader.ReadLine()) != null)
                {
                    try
                    {
                        WriteInfo("Attempting to delete " + @appFolder + Path.DirectorySeparatorChar + filenameToDelete);
                        if (!IsInsideFolder(appFolder, @appFolder + Path.DirectorySeparatorChar + filenameToDelete))
                        {
                            WriteError("Skipped, path is outside the application folder");
                        }
                        else if (File.Exists(@appFolder + Path.DirectorySeparatorChar + filenameToDelete))
                        {
                            File.Delete(@appFolder + Path.DirectorySeparatorChar + filenameToDelete);
                            WriteInfo("Deleted");
                        }
                        else
                        {
                            WriteError("Not Found");
                        }
                    }
                    catch (Exception e)
                    {
                        WriteError("Error deleting file\r\n" + e.ToString());
                    }
                }
                // The reader is closed here, before the list file itself is deleted just below.
                reader.Close();

                try
                {
                    WriteInfo("Removing: " + @appFolder + Path.DirectorySeparatorChar + "files_to_delete.txt");
                    File.Delete(@appFolder + Path.DirectorySeparatorChar + "files_to_delete.txt");
                    WriteInfo("Done");
                }
                catch (Exception e)
                {
                    WriteError("Couldn't delete file: " + @appFolder + Path.DirectorySeparatorChar + "files_to_delete.txt");
                    WriteError("Failed to delete\r\n" + e.ToString());
                }
            }

            if (extractFailed)
            {
                WriteError("Update zip kept, as some files were not extracted: " + zipFile);
            }
            else
            {
                try
                {
                    WriteInfo("Deleting update zip file");
                    File.Delete(zipFile);
                    WriteInfo("Done");
                }
                catch (Exception e)
                {
                    WriteError("Error\r\n" + e.ToString());
                    WriteError("Couldn't delete file: " + zipFile);
                }
            }

            WriteInfo("ProcessZipUpdate complete");
        }

        /// <summary>
        /// Both paths are made absolute before the prefix check, which ignores case. The trailing
        /// separator on the folder stops C:\App from matching C:\AppData\x.dll, while
        /// C:\App\sub\x.dll matches.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string basePath = Path.GetFullPath(folder + Path.DirectorySeparatorChar);
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Holds only a service name. Each Stop and Start call creates its own ServiceController
        /// from it.
        /// </summary>
        public class Service
        {
            string name;

            public Service(string serviceName)
            {
                name = serviceName;
            }

            /// <summary>
            /// Returns true only if the stop request succeeds and the service reaches Stopped
            /// within one second. A timeout, an unknown name or a service that is already stopped
            /// throws, which is logged and returns false.
            /// </summary>
            public bool Stop()
            {
                ServiceController sc = new ServiceController(name);

                try
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(1000);
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    return true;
                }
                catch (Exception e)
                {
                    WriteError("Failed to stop the service.\r\n" + e.ToString());
                    return false;
                }
            }

            /// <summary>
            /// Mirrors Stop, waiting up to one second for Running. Failures, including a service
            /// that is already running, are logged and return false.
            /// </summary>
            public bool Start()
            {
                ServiceController sc = new ServiceController(name);

                try
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(1000);
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    return true;
                }
                catch (Exception e)
                {
                    WriteError("Failed to start the service.\r\n" + e.ToString());
                    return false;
                }
            }

            /// <summary>
            /// Both results are ignored, so Start is attempted even when Stop failed.
            /// </summary>
            public void Restart()
            {
                Stop();
                Start();
            }
        }

        /// <summary>
        /// The event source is registered in the Application log the first time it is missing.
        /// WriteInfo repeats the same check and differs only in the entry type.
        /// </summary>
        public static void WriteError(string error)
        {
            string eventSource = "RallatiaUpdater";
            string eventLogName = "Application";

            if (!EventLog.SourceExists(eventSource))
                EventLog.CreateEventSource(eventSource, eventLogName);

            EventLog.WriteEntry(eventSource, error, EventLogEntryType.Error);
        }

        public static void WriteInfo(string message)
        {
            string eventSource = "RallatiaUpdater";
            string eventLogName = "Application";

            if (!EventLog.SourceExists(eventSource))
                EventLog.CreateEventSource(eventSource, eventLogName);

            EventLog.WriteEntry(eventSource, message, EventLogEntryType.Information);
        }
    }
}

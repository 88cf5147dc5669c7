/*
 * Collects diagnostic data into a freshly made temporary folder, zips that folder to the desktop
 * and then deletes the folder. GenerateBugReport runs each gather step in turn, and every step
 * writes into the same staging folder. Per-device VirtualBox logs and .vbox configurations share
 * one subfolder named after the device. The zip step walks the folder recursively and strips the
 * staging path so entry names are relative. Zipping must come after every gather step and before
 * the staging folder is deleted.
 */
using System;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;

namespace Xamarin.AndroidPlayer
{
    public static class BugTool
    {
        const long CommandTimeoutMS = 15 * 1000; /* 15 seconds */
        /// <summary>
        /// Returns the full path of the zip it wrote. The name carries day-month-year and then
        /// hours, minutes and seconds with no separators, so reports made in different seconds get
        /// different names.
        /// </summary>
        public static string GenerateBugReport ()
        {
            var tempLocation = GetUniquePath ();
            Directory.CreateDirectory (tempLocation);
            GatherXAPLogs (tempLocation);
            GatherVBoxLogs (tempLocation);
            GatherVBoxVMConfigs (tempLocation);
            GatherWindowsFirewall (tempLocation);
            GetDXDiagLog (tempLocation);
            GetRouteInfo (tempLocation);
            GetSystemInfo (tempLocation);

            var saveTo = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.Desktop), "XAP_BugTool_" + DateTime.Now.ToString ("dd-MM-yyyy_HHmmss") + ".zip");
            ZipFolder (tempLocation, saveTo);
            // Deletes the staging tree recursively, which is safe only because the zip stream is
            // closed by this point; an exception in any earlier step leaves the folder in place.
            CleanTempLocation (tempLocation);
            return saveTo;
        }

        static void CleanTempLocation (string tempLocation)
        {
            Directory.Delete (tempLocation, true);
        }

        static void GatherXAPLogs (string tempLocation)
        {
            var logLocationDirectory = System.IO.Path.GetDirectoryName (Logger.LogPath);

            var XAPLogs = Path.Combine (tempLocation, "XAP_Logs");
            Directory.CreateDirectory (XAPLogs);

            // Copies every .log file in the folder that holds Logger.LogPath. Copy does not
            // overwrite, but the target folder was just created, so names can't clash.
            Directory.EnumerateFiles (logLocationDirectory, "*.log")
                .ToList ()
                .ForEach (f => File.Copy (f, Path.Combine (XAPLogs, Path.GetFileName (f))));
        }

        static void GatherVBoxLogs (string tempLocation)
        {
            // A device whose logs folder is missing is skipped, but it still gets an empty folder
            // in the report.
            foreach (var device in XAPSystemIO.InstalledDevices) {
                string logFileLocation = Path.Combine (XAPSystemIO.VMStorageLibrary, device.Name, "logs");
                var logTempDir = Path.Combine (tempLocation, device.Name);
                Directory.CreateDirectory (logTempDir);
                try {
                    Directory.GetFiles (logFileLocation)
                        .ToList ()
                        .ForEach (f => File.Copy (f, Path.Combine (logTempDir, Path.GetFileName (f))));
                } catch (DirectoryNotFoundException){
                    // NO-OP
                }

            }
        }

        static void GatherVBoxVMConfigs (string tempLocation)
        {
            // Reuses the per-device folder from GatherVBoxLogs; CreateDirectory on an existing
            // folder does nothing. Any failure to copy a device's .vbox file is ignored.
            foreach (var device in XAPSystemIO.InstalledDevices) {
                string logFileLocation = Path.Combine (XAPSystemIO.VMStorageLibrary, device.Name);
                var logTempDir = Path.Combine (tempLocation, device.Name);
                Directory.CreateDirectory (logTempDir);
                try {
                    File.Copy (Path.Combine (logFileLocation, device.Name + ".vbox"), Path.Combine (logTempDir, device.Name + ".vbox"));
                } catch {
                    // NO-OP
                }
            }
        }

        static void GatherWindowsFirewall (string tempLocation)
        {
            // The netsh output is captured from standard output and saved verbatim, with
            // int.MaxValue as the timeout.
            var f = CLI.Run ("netsh.exe", new [] { "advfirewal", "firewall", "show", "rule", "name=all" }, int.MaxValue);
            File.WriteAllText (Path.Combine (tempLocation, "firewall_info.txt"), f.StandardOutput);
        }

        static void GetDXDiagLog (string tempLocation)
        {
            /* Despite my very best efforts over a long period of time, I cannot seem to find a way to get DXDiag to return
             * an error or anything so we need to play the race condition game to determine if it has run or not and then try
             * and read the log file.
             */
            var path = Path.Combine (tempLocation, "dxdiag.txt");
            var start = DateTime.Now.Ticks;
          
            CLI.Run ("powershell.exe", new [] {"dxdiag", "/t", path }, int.MaxValue);
            // Polls File.Exists without sleeping. It stops as soon as dxdiag.txt appears or once
            // CommandTimeoutMS has passed since start, and the method returns either way.
            do {
                if (File.Exists (path))
                    break;
            } while (DateTime.Now.Ticks < (start + TimeSpan.TicksPerMillisecond * CommandTimeoutMS));
        }
       

        static void GetRouteInfo (string tempLocation)
        {
            var f = CLI.Run ("route.exe", new [] { "print" }, int.MaxValue);
            File.WriteAllText (Path.Combine (tempLocation, "route_info.txt"), f.StandardOutput);
        }

        static void GetSystemInfo (string tempLocation)
        {
            var f = CLI.Run ("systeminfo.exe", new string[0], int.MaxValue);
            File.WriteAllText (Path.Combine (tempLocation, "systemnfo.txt"), f.StandardOutput);
        }

        /// <summary>
        /// Builds a GUID-named path under the temp folder, drawing a new GUID until no existing
        /// folder has that name. GetTempPath ends in a separator, so plain concatenation is enough.
        /// </summary>
        static string GetUniquePath ()
        {
            string path;
            do {
                var guid = Guid.NewGuid ();
                string uniqueFolderName = guid.ToString ();
                path = Path.GetTempPath () + uniqueFolderName;
            } while (Directory.Exists (path));

            return path;
        }


        static string ZipFolder (string input, string output)
        {
            ZipOutputStream zipOutputStream = new ZipOutputStream (File.Create (output));
            // SharpZipLib levels run from 0 to 9, so 3 gives light compression for speed.
            zipOutputStream.SetLevel (3);
            // For example, an input of "C:\Temp\abc" (11 chars) gives offset 12, so
            // "C:\Temp\abc\XAP_Logs\a.log" becomes "XAP_Logs\a.log". A trailing backslash is
            // already counted in the length, so no 1 is added.
            var folderOffset = input.Length + (input.EndsWith ("\\") ? 0 : 1);
            CompressFolder (input, zipOutputStream, folderOffset);
            // Makes Close also close the FileStream made by File.Create.
            zipOutputStream.IsStreamOwner = true;
            zipOutputStream.Close ();
            return output;
        }

        static void CompressFolder (string path, ZipOutputStream zipStream, int folderOffset)
        {
            string[] files = Directory.GetFiles (path);

            foreach (string filename in files) {

                FileInfo fi = new FileInfo (filename);

                string entryName = filename.Substring (folderOffset);
                // CleanName turns the Windows relative path into zip form, with forward slashes
                // and no leading root.
                entryName = ZipEntry.CleanName (entryName);
                ZipEntry newEntry = new ZipEntry (entryName);
                newEntry.DateTime = fi.LastWriteTime;
                newEntry.Size = fi.Length;

                zipStream.PutNextEntry (newEntry);

                byte [] buffer = new byte [4096];
                using (FileStream streamReader = File.OpenRead (filename)) {
                    ICSharpCode.SharpZipLib.Core.StreamUtils.Copy (streamReader, zipStream, buffer);
                }
                zipStream.CloseEntry ();
            }

            string [] folders = Directory.GetDirectories (path);
            foreach (string folder in folders) {
                // Files come before subfolders. The same offset is passed down, so nested entries
                // stay relative to the staging root.
                CompressFolder (folder, zipStream, folderOffset);
            }
        }
	}
}

/*
 * Opens or creates documents in the R7-Office desktop editor for a DataRequest and records which
 * new "editors" process appeared. The constructor searches once for DesktopEditors.exe under
 * Program Files; create and open both stop early when none was found. R7DocumentCreate writes an
 * empty .xlsx or .docx from embedded resources to the requested path, then hands off to
 * R7DocumentOpen. That method starts the editor, compares snapshots of this session's editor
 * processes taken before and after, and stores the first new id with a fresh GUID. Failures are
 * reported through IsError and ErrorMessage on the ref request instead of being thrown.
 */
using SherpaOffice;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace AlmeTix
{
    public class ClassR7
    {
        public ClassR7()
        {
            Initialize();
        }

        internal void R7DocumentCreate(ref DataRequest request)
        {
            try
            {
                // MainFile is null when the folder or executable is missing; File.Exists returns
                // false for null, so both cases end here.
                if (!File.Exists(MainFile)) { request.IsError = true; request.ErrorMessage = "R7-Office not found in " + PathOffice + "."; return; }

                string fileName = request.FileName;
                string resource = "";
                // Extensions are compared lower-cased, so ".XLSX" also matches; any other
                // extension leaves resource empty.
                if (Path.GetExtension(fileName).ToLower() == ".xlsx")
                {
                    resource = "AlmeTix.New document.xlsx";
                }
                else if (Path.GetExtension(fileName).ToLower() == ".docx")
                {
                    resource = "AlmeTix.New document.docx";
                }
                if (resource.Length == 0)
                {
                    request.IsError = true;
                    request.ErrorMessage = "The file format is not supported";
                    return;
                }

                // copy new file from resources;
                var assembly = Assembly.GetExecutingAssembly();
                // File.Create overwrites an existing file at that path; any exception ends up in
                // the catch below as an error on the request.
                using (var resStream = assembly.GetManifestResourceStream(resource))
                using (var fileStream = File.Create(fileName))
                {
                    resStream.CopyTo(fileStream);
                }
                request.FileName = fileName;
                R7DocumentOpen(ref request);
            }
            catch (Exception err)
            {
                request.IsError = true;
                request.ErrorMessage = err.Message;
            }
        }

        internal void R7DocumentOpen(ref DataRequest request)
        {
            try
            {
                if (!File.Exists(MainFile)) { request.IsError = true; request.ErrorMessage = "R7-Office not found in " + PathOffice + "."; return; }
                ProcessStartInfo psI = new ProcessStartInfo()
                {
                    FileName = MainFile,
                    WorkingDirectory = Path.GetDirectoryName(MainFile)
                };
                // A null FileName is passed as an empty argument.
                psI.ArgumentList.Add(request.FileName ?? "");
                if (App.IsLorrotixTest)
                    psI.ArgumentList.Add("--ascdesktop-support-debug-info");

                // Taken before the launch so editors already running are not mistaken for the new
                // one.
                int[] editors_pre = GetAllEditors();
                using Process p = Process.Start(psI);
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    p.WaitForInputIdle(10000);
                int[] editors_post = GetAllEditors();
                // Waits up to 10 s for a new editor; none comes when a running one takes the file.
                DateTime deadline = DateTime.Now.AddSeconds(10);
                // Polls once a second until a new id appears or ten seconds have passed.
                while (GetId(editors_pre, editors_post) == 0 && DateTime.Now < deadline)
                {
                    System.Threading.Thread.Sleep(1000);
                    editors_post = GetAllEditors();
                }
                if (p.ExitCode == 0)
                {
                    request.Id = Guid.NewGuid().ToString();
                    // ProcessId stays 0 when no new editor showed up before the deadline.
                    request.ProcessId = GetId(editors_pre, editors_post);
                }
                else
                {
                    request.IsError = true;
                    request.ErrorMessage = $"An error has occurred: {p.ExitCode}";
                }

            }
            catch (Exception err)
            {
                request.IsError = true;
                request.ErrorMessage = err.Message;
            }
        }

        private int GetId(int[] editors1, int[] editors2)
        {
            // Returns the first id in editors2 that is not in editors1, or 0; pre {10,12} and post
            // {10,12,15} give 15.
            foreach(int editor2 in editors2)
            {
                bool isCurrent = false;
                foreach(int editor1 in editors1)
                {
                    if (editor1 == editor2)
                    {
                        isCurrent = true;
                        break;
                    }
                }
                if (!isCurrent) return editor2;
            }
            return 0;
        }

        private int[] GetAllEditors()
        {
            List<int> result = new List<int> ();
            Process[] processes = Process.GetProcessesByName("editors");
            foreach (Process editor in processes) 
            { if (editor.GetProcSID()== App.CurrentSID) result.Add(editor.Id); editor.Dispose(); }
            return result.ToArray();
        }

        private void Initialize()
        {
            PathOffice = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "R7-Office");
            // Searches all subfolders and takes the first match; MainFile is null if the folder is
            // absent.
            MainFile = Directory.Exists(PathOffice) ? Directory.GetFiles(PathOffice, "DesktopEditors.exe", SearchOption.AllDirectories).FirstOrDefault() : null;
            if (App.IsLorrotixTest) App.Logger.Write("DesktopEditors.exe found in " + MainFile);
        }
        private string PathOffice = "";
        private string MainFile = "";
    }
}

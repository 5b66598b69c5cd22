using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SherpaOffice;
using String = System.String;

namespace AlmeTix
{

    public static class Extensions
    {
        public static bool IsNotEmpty(this String str)
        {
            return !String.IsNullOrEmpty(str);
        }

        public static bool IsEmpty(this String str)
    {
        return String.IsNullOrEmpty(str);
    }

        /// <summary>
        /// GetProcessById throws when no process has this id, and the catch turns that or any other
        /// failure into false; a process that is still listed but has exited also gives false.
        /// </summary>
        public static bool ProcessExists(this int id)
        {
            try
            {
                using var proc= Process.GetProcessById(id);
                return !proc.HasExited;
            }
            catch 
            {
                return false;
            }
        }
    
        public static String ToURL(this string str)
        {
            return "file:///" + str.Replace("\\", "/");
        }

        public static string ToPath(this string str)
        {
            String path = str;
            if (str.StartsWith("file:///", StringComparison.Ordinal))
            {
                path = str.Substring(8);
            }
            path = path.Replace('/', Path.DirectorySeparatorChar);
            return path;

        }

        public static string GetMessage(this Exception ex)
        {
            // Falls back to fixed text when the message is null or empty.
            if (ex.Message.IsNotEmpty())
            {
                return ex.Message;
            }
            return "An internal error occurred while processing the request";
        }
        public static OfficeDocument GetById(this SynchronizedCollection<OfficeDocument> list, String id)
        {
            // Linear scan by exact id; the first match wins and null means none.
            foreach (OfficeDocument doc in list)
            {
                if (doc.Id == id)
                    return doc;
            }
            return null;
        }
        public static OfficeDocument GetByTitle(this SynchronizedCollection<OfficeDocument> list, String title)
        {
            // With no title, the first document whose connection is absent or not connected is
            // returned.
            if (title.IsEmpty())
            {
                foreach (OfficeDocument doc in list)
                {
                    if (doc.Connection == null)
                        return doc;
                    if (!doc.Connection.IsConnected)
                        return doc;
                }
                return null;
            }
            foreach (OfficeDocument doc in list)
            {
                // Only the file-name parts are compared, ignoring directories and letter case, so
                // C:\x\Report.docx matches report.DOCX.
                if (Path.GetFileName(doc.FileName).Equals(Path.GetFileName(title), StringComparison.InvariantCultureIgnoreCase))
                    return doc;
            }
            return null;
        }

        public static int GetProcSID(this Process proc)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return proc.SessionId;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // The owner name from ps output is reduced to a number by GetProcSessionId.
                string owner = GetProcessOwner(proc.Id);
                return GetProcSessionId(owner);
            }
            else
            {
                return 0;
            }

        }

        private static int GetProcSessionId(string username)
        {
            // Adds the low byte of each character, so "ab" gives 97 + 98 = 195 and an empty name
            // gives 0.
            int byteSum = 0;

            foreach (char c in username)
            {
                byteSum += (byte)c;
            }

            return byteSum;
        }

        public static int GetFirstEditor()
        {
            // Takes the first process named editors in the order the system returns them; 0 means
            // none is running.
            var processes = Process.GetProcessesByName("editors");
            if (processes.Length > 0)
            {
                return processes[0].Id;
            }
            return 0;
        }

        private static string GetProcessOwner(int processId)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "ps",
                    Arguments = "-eo pid,user,comm",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (Process process = Process.Start(psi))
                {
                    // Start can return null, and then null is returned instead of the current user
                    // name.
                    if (process == null)
                    {
                        return null;
                    }
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    string[] lines = output.Split(new[] {Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries);

                    // After the header, the line whose first column parses to the requested pid is
                    // taken; its second column is the user name.
                    var matchingLine = lines
                        .Skip(1) // Skip header line
                        .FirstOrDefault(line =>
                        {
                            string[] parts = line.Trim().Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
                            return parts.Length >= 2 && int.TryParse(parts[0], out int pid) && pid == processId;
                        });

                    if (matchingLine != null)
                    {
                        string[] parts = matchingLine.Trim().Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 2)
                        {
                            return parts[1];
                        }
        }
                }
            }
            catch (Exception exception) 
            {
                // Errors are logged only when App.IsLorrotixTest is set; either way execution
                // falls through to the current user name.
                if (App.IsLorrotixTest)
                {
                    App.Logger.WriteProcessLog(exception.toString());
                }
            }
            // Reached when no line matched or something threw, so the caller gets this process's
            // own user name.
            return Environment.UserName;
        }
        
        /// <summary>
        /// Joins the message, the inner exception's message and the stack trace with " : ", leaving
        /// out absent parts.
        /// </summary>
        public static String toString(this Exception ex)
        {
            string msg = ex.Message;
            if (ex.InnerException != null)
            {
                msg = msg + " : " + ex.InnerException.Message;
            }
            if (ex.StackTrace != null)
            {
                msg = msg + " : " + ex.StackTrace;
            }
            return msg;
        }
    }
    }

/*
 * Runs one host per value of GetProcSID for the current process and feeds two inputs into a shared
 * ClassWork instance. Start records that value, creates a file logger under the application-data
 * folder, and returns early if another AlmeTix process with the same value is running. It then
 * starts ClassWork, a named pipe whose messages go to AddClientMessage, and a localhost HTTP
 * listener on a background thread whose POST bodies go to createKey, request or answer. The order
 * matters: CurrentSID and Logger must be set before the instance check, the pipe name and the
 * listener use them.
 */
using MegaLogger;
using NamedPipeWrapper;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Threading;
using static System.Net.Mime.MediaTypeNames;

namespace AlmeTix
{
    public class App
    {
        /// <summary>
        /// Set once by Start; IsOtherInstance, the pipe name and ClassR7's editor filtering all
        /// compare against it, so it must be assigned before any of them run.
        /// </summary>
        public static int CurrentSID = 0;
        /// <summary>
        /// True only when the marker file exists in RootPath; it enables log writing and adds extra
        /// logging and an editor debug argument.
        /// </summary>
        public static bool IsLorrotixTest = false;
        public static Logger Logger = default!;
        public static NamedPipeServer<string> ThisServer = default!;
        public static ClassWork cWork = default!;
        public const int PluginPort = 8186;
        public static HttpListener PluginListener = default!;

        public static void Start()
        {
            try
            {
                CurrentSID = Process.GetCurrentProcess().GetProcSID();
                string processFile = GetPathData();
                IsLorrotixTest = File.Exists(Path.Combine(RootPath(), "zenmenix.test"));
                // With these arguments the log rolls over past 20,000,000 bytes and keeps at most
                // the current file plus two numbered ones.
                Logger = Logger.InitializeFiles(processFile, "AlmeTix", 20 * 1000 * 1000, 3);
                Logger.IsWriteLog = IsLorrotixTest;
                if (IsOtherInstance())
                {
                    Logger.Write("The server is already running");
                    return;
                }


                Logger.WriteProcessLog($"App.Start. PID: {Process.GetCurrentProcess().Id}. SID: {CurrentSID}");
                cWork = new ClassWork();
                cWork.Start();

                // The pipe name carries the SID, so a value of 3 gives "AlmeTix3" and each
                // session's clients reach only their own host.
                ThisServer = new NamedPipeServer<string>($"AlmeTix{CurrentSID}");
                ThisServer.ClientConnected += ThisServer_ClientConnected;
                ThisServer.ClientMessage += ThisServer_ClientMessage;
                ThisServer.Start();

                // The editor's plugin reaches the host over HTTP.
                PluginListener = new HttpListener();
                // If the prefix cannot be bound, Start throws here after the pipe is already
                // running, and the outer catch only logs it.
                PluginListener.Prefixes.Add($"http://localhost:{PluginPort}/");
                PluginListener.Start();
                Thread pluginThread = new Thread(PluginListener_Serve);
                // A background thread does not keep the process alive once the foreground threads
                // finish.
                pluginThread.IsBackground = true;
                pluginThread.Start();
            }
            catch(Exception err)
            {
                Logger.Error(err);
            }
        }

        public static void Stop()
        {
            // cWork is still null when Start returned early for another instance or failed before
            // creating it, hence the null-conditional call.
            cWork?.Stop();
        }
        private static void ThisServer_ClientMessage(NamedPipeConnection<string, string> connection, string message)
        {
            try
            {
                // Escape characters become "|||" separators, so "a\x1bb" reaches ClassWork as
                // "a|||b"; any exception is swallowed so one bad message cannot break the pipe
                // handler.
                string[] lines = message.Split('\x1b');
                if (IsLorrotixTest)
                    App.Logger.Write(String.Join("|||", lines) ?? "");
                cWork.AddClientMessage(connection, String.Join("|||", lines));
            }
            catch { }

        }

        private static void PluginListener_Serve()
        {
            while (PluginListener.IsListening)
            {
                try
                {
                    // GetContext blocks until a request arrives; the loop ends once the listener
                    // is no longer listening.
                    HttpListenerContext context = PluginListener.GetContext();
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    string response = "";
                    if (context.Request.HttpMethod == "POST")
                    {
                        // Non-POST requests and unknown paths fall through with an empty body and
                        // the default 200 status.
                        if (context.Request.Url.AbsolutePath == "/createKey")
                            response = cWork.createKey(body);
                        else if (context.Request.Url.AbsolutePath == "/request")
                            response = cWork.request(body);
                        else if (context.Request.Url.AbsolutePath == "/answer")
                            response = cWork.answer(body);
                    }
                    byte[] data = Encoding.UTF8.GetBytes(response);
                    // This header lets a page from any origin read the reply.
                    context.Response.AddHeader("Access-Control-Allow-Origin", "*");
                    context.Response.OutputStream.Write(data, 0, data.Length);
                    context.Response.Close();
                }
                catch (Exception err)
                {
                    // The error is logged and the loop goes on to the next request.
                    Logger.Error(err);
                }
            }
        }

        private static void ThisServer_ClientConnected(NamedPipeConnection<string, string> connection) 
        {
            App.Logger.WriteProcessLog("ClientConnected: " + connection.Name);
        }
 
        private static string RootPath()
        {
            // The marker file is looked up in this folder, the parent of the log folder
            // GetPathData builds.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalroNo Data");
        }


        private static string GetPathData()
        {
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalroNo Data", "ZenmeNix");
                Directory.CreateDirectory(path);
                return path;
            }
            catch 
            {
                // If the log folder cannot be created, logs go straight into the application-data
                // folder.
                return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }
        }

        public static int GetBrowserSessionId()
        {
            string who = Environment.UserName;

            // Starts at 23 and, per character, multiplies by 31 and adds its code with int
            // wraparound; "ab" gives 23*31+97=810, then 810*31+98=25208.
            int sid = 23;
            foreach (char c in who)
                sid = sid * 31 + c;
            return sid;
        }

        private static bool IsOtherInstance()
        {
            try
            {
                int pid = Process.GetCurrentProcess().Id;
                foreach (Process process in Process.GetProcessesByName("AlmeTix"))
                {
                    try
                    {
                        // Pipes are per session, so only this session's instance counts.
                        if (process.Id == pid || process.GetProcSID() != CurrentSID)
                            continue;
                        return true;
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }
    }
}

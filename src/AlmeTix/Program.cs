/*
 * Starts the host, waits for Ctrl+C when a server exists, then stops it.
 */
using System;
using System.Threading;

namespace AlmeTix
{
    public class Program
    {
        public static void Main()
        {
            App.Start();
            if (App.ThisServer == null)
                return;

            // Serves the pipe until Ctrl+C.
            ManualResetEvent stop = new ManualResetEvent(false);
            // Setting e.Cancel keeps Ctrl+C from ending the process, so App.Stop still runs.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            App.Stop();
        }
    }
}

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace AlmeTix.Tests
{
    /// <summary>
    /// Starts the host once, as Program does, with the working directory at stubs/ so that the
    /// R7-Office stand-in is found; ends the stand-in editors that the tests started.
    /// </summary>
    public class AppFixture : IDisposable
    {
        public readonly List<int> Editors = new List<int>();

        public AppFixture()
        {
            string root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root);
            Directory.SetCurrentDirectory(Path.Combine(root, "stubs"));
            App.Start();
        }

        public PipeClient Connect()
        {
            return new PipeClient($"AlmeTix{App.CurrentSID}");
        }

        /// <summary>
        /// Sends command ESC payload as JSON and returns the reply's payload.
        /// </summary>
        public string Request(PipeClient client, string command, object payload)
        {
            client.Send(command, JsonConvert.SerializeObject(payload));
            string[] reply = client.Receive().Split('\u001b');
            Assert.Equal(command, reply[0]);
            return reply[1];
        }

        /// <summary>
        /// Opens or creates a document, checks that it succeeded and keeps its editor to end later.
        /// </summary>
        public JObject Open(PipeClient client, string command, string fileName)
        {
            JObject reply = JObject.Parse(Request(client, command, new { FileName = fileName }));
            Assert.False((bool)reply["IsError"], (string)reply["ErrorMessage"]);
            int processId = App.cWork.ListDocuments.GetById((string)reply["Id"]).ProcessId;
            Editors.Add(processId);
            Assert.Equal("editors", Process.GetProcessById(processId).ProcessName);
            return reply;
        }

        /// <summary>
        /// Checks that a reply is an error and returns its message.
        /// </summary>
        public static string Error(string reply)
        {
            JObject json = JObject.Parse(reply);
            Assert.True((bool)json["IsError"]);
            return (string)json["ErrorMessage"];
        }

        public void Dispose()
        {
            App.Stop();
            foreach (int pid in Editors)
            {
                try
                {
                    Process.GetProcessById(pid).Kill();
                }
                catch { }
            }
        }
    }

    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }

    /// <summary>
    /// A pipe client speaking the host's frames: a 4-byte big-endian length, then UTF-8 JSON.
    /// </summary>
    public class PipeClient : IDisposable
    {
        private readonly NamedPipeClientStream _stream;
        private Task<string> _pending;

        public PipeClient(string pipeName)
        {
            _stream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            _stream.Connect(5000);
        }

        public void Send(params string[] parts)
        {
            byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(string.Join("\u001b", parts)));
            byte[] header = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(header, data.Length);
            _stream.Write(header);
            _stream.Write(data);
        }

        /// <summary>
        /// The next message, or null when none comes in time; a late one is kept for the next call.
        /// </summary>
        public string Receive(int milliseconds = 20000)
        {
            _pending ??= Task.Run(() =>
            {
                byte[] header = new byte[4];
                _stream.ReadExactly(header);
                byte[] data = new byte[BinaryPrimitives.ReadInt32BigEndian(header)];
                _stream.ReadExactly(data);
                return JsonConvert.DeserializeObject<string>(Encoding.UTF8.GetString(data));
            });
            if (!_pending.Wait(milliseconds))
                return null;
            string message = _pending.Result;
            _pending = null;
            return message;
        }

        public void Dispose()
        {
            _stream.Dispose();
        }
    }
}

/*
 * Drives both sides of the plugin bridge. Pipe clients open documents and send CallCommand or
 * R7DocumentConnect, while an HTTP client on App.PluginPort plays the editor plugin: it polls
 * request for queued commands, posts answer, and registers titles through createKey. Answers the
 * plugin posts reach the pipe client linked to the document as unsolicited CallCommand messages,
 * and unknown ids get an empty HTTP body.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Http;
using Xunit;

namespace AlmeTix.Tests
{
    [Collection("App")]
    public class PluginTests
    {
        /// <summary>
        /// One static HttpClient serves every test.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri($"http://localhost:{App.PluginPort}/") };
        private readonly AppFixture _app;

        public PluginTests(AppFixture app)
        {
            _app = app;
        }

        private static string Post(string path, object body)
        {
            HttpResponseMessage response = Http.PostAsync(path, new StringContent(JsonConvert.SerializeObject(body))).Result;
            // Every plugin response must carry a single wildcard CORS header.
            Assert.Equal("*", Assert.Single(response.Headers.GetValues("Access-Control-Allow-Origin")));
            return response.Content.ReadAsStringAsync().Result;
        }

        private static JObject CallCommandReply(PipeClient client)
        {
            // These replies arrive unprompted, so a short wait is enough; an ESC separates the
            // command from its JSON.
            string[] reply = client.Receive(1000).Split('\u001b');
            Assert.Equal("CallCommand", reply[0]);
            return JObject.Parse(reply[1]);
        }

        [Fact]
        public void CallCommandGoesToThePluginAndItsAnswerToTheClient()
        {
            using PipeClient client = _app.Connect();
            string id = (string)_app.Open(client, "R7DocumentOpen", Path.Combine(Path.GetTempPath(), "call.docx"))["Id"];

            client.Send("CallCommand", JsonConvert.SerializeObject(new { Id = id, Command = "save" }));
            // No reply to CallCommand: the next one is Verify's, sent after it.
            client.Send("Verify", "ping");
            Assert.Equal("Verify\u001bpingOK", client.Receive());
            // The first poll takes the queued command, and the second finds the queue empty and
            // gets an empty body.
            Assert.Equal("{\"cmd\":\"save\"}", Post("request", new { s_id = id }));
            Assert.Equal("", Post("request", new { s_id = id }));
            // Only an answer for a known id gets the OK result and is forwarded to the pipe
            // client.
            Assert.Equal("{\"result\": \"OK\"}", Post("answer", new { s_id = id, success = true, message = "done" }));

            JObject reply = CallCommandReply(client);
            Assert.Equal(id, (string)reply["Id"]);
            Assert.Equal("done", (string)reply["Answer"]);
            Assert.Equal("", Post("answer", new { s_id = "unknown", success = true, message = "done" }));
            Assert.Equal("Document not found", AppFixture.Error(_app.Request(client, "CallCommand", new { Id = "unknown", Command = "save" })));
        }

        [Fact]
        public void CreateKeyGivesEachDocumentOneKey()
        {
            using PipeClient client = _app.Connect();
            string id = (string)_app.Open(client, "R7DocumentOpen", Path.Combine(Path.GetTempPath(), "key.docx"))["Id"];

            // Asking twice for an open document's title returns its existing Id both times instead
            // of a new key.
            Assert.Equal(id, (string)JObject.Parse(Post("createKey", new { docTitle = "key.docx" }))["s_key"]);
            Assert.Equal(id, (string)JObject.Parse(Post("createKey", new { docTitle = "key.docx" }))["s_key"]);

            // A document the plugin registers first takes a client through R7DocumentConnect.
            string key = (string)JObject.Parse(Post("createKey", new { docTitle = "plugin.docx" }))["s_key"];
            Assert.NotEqual(id, key);
            using PipeClient other = _app.Connect();
            // The bare title finds the document that the plugin registered, and the connect links
            // this client to it.
            Assert.Equal(key, (string)JObject.Parse(_app.Request(other, "R7DocumentConnect", new { FileName = "plugin.docx" }))["Id"]);
            Post("answer", new { s_id = key, success = true, message = "hello" });
            // The answer goes to other, the client that connected, not to the one that opened
            // key.docx.
            Assert.Equal("hello", (string)CallCommandReply(other)["Answer"]);
        }
    }
}

/*
 * Tests document commands against the single host that AppFixture starts for the App collection.
 * Most tests connect a pipe client, open or create documents, and check both the JSON replies and
 * the host's ListDocuments. AppFixture.Open records each editor's process, which is killed when
 * the fixture is disposed. OpenInFolder skips the pipe: it calls ClassR7 directly, with the
 * working directory switched so that R7-Office is looked up under the test's own folder.
 */
using Newtonsoft.Json.Linq;
using SherpaOffice;
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Xunit;

namespace AlmeTix.Tests
{
    /// <summary>
    /// Tests in the App collection share one fixture and never run in parallel, which matters
    /// because OpenInFolder changes the process-wide current directory.
    /// </summary>
    [Collection("App")]
    public class DocumentTests
    {
        private readonly AppFixture _app;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder, and reused
        /// names like a.docx don't clash.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "almetix-" + Guid.NewGuid().ToString("N"));

        public DocumentTests(AppFixture app)
        {
            _app = app;
            Directory.CreateDirectory(_folder);
        }

        private string File(string name)
        {
            return Path.Combine(_folder, name);
        }

        [Fact]
        public void OpenStartsAnEditorForEachFile()
        {
            using PipeClient client = _app.Connect();
            JObject first = _app.Open(client, "R7DocumentOpen", File("a.docx"));
            JObject second = _app.Open(client, "R7DocumentOpen", File("b.docx"));

            Assert.Equal(File("a.docx"), (string)first["FileName"]);
            Assert.NotEqual((string)first["Id"], (string)second["Id"]);
            // Different process IDs show that each file got an editor of its own.
            Assert.NotEqual((int)first["ProcessId"], (int)second["ProcessId"]);
            // The Id in the reply finds the same process in the host's list that the reply
            // reports.
            Assert.Equal((int)first["ProcessId"], App.cWork.ListDocuments.GetById((string)first["Id"]).ProcessId);
        }

        /// <summary>
        /// Opens a file through a ClassR7 that looks for R7-Office under the test's folder.
        /// </summary>
        private DataRequest OpenInFolder(string fileName)
        {
            string current = Directory.GetCurrentDirectory();
            // The current directory belongs to the whole process, so it is restored in finally
            // even when the assert throws.
            Directory.SetCurrentDirectory(_folder);
            try
            {
                ClassR7 r7 = new ClassR7();
                DataRequest request = new DataRequest { FileName = fileName };
                // The lambda captures the local request, so what R7DocumentOpen writes through ref
                // is visible after Wait; the 30-second limit makes a hanging open fail instead of
                // blocking the test run.
                Assert.True(Task.Run(() => r7.R7DocumentOpen(ref request)).Wait(30000));
                return request;
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }
        }

        [Fact]
        public void OpenWithoutR7OfficeOrANewEditor()
        {
            DataRequest request = OpenInFolder(File("a.docx"));

            Assert.True(request.IsError);
            Assert.Equal("R7-Office not found in R7-Office.", request.ErrorMessage);

            // A launcher that hands the file to an editor already running starts no new one.
            Directory.CreateDirectory(File("R7-Office"));
            // The shell script exits at once without starting anything, standing in for a
            // launcher.
            System.IO.File.WriteAllText(File("R7-Office/DesktopEditors.exe"), "#!/bin/sh\nexit 0\n");
            // SetUnixFileMode makes the script executable; the call needs a Unix-like OS.
            System.IO.File.SetUnixFileMode(File("R7-Office/DesktopEditors.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            request = OpenInFolder(File("a.docx"));

            Assert.False(request.IsError, request.ErrorMessage);
            Assert.Equal(0, request.ProcessId);
        }

        [Fact]
        public void CreateWritesTheTemplateAndOpensIt()
        {
            using PipeClient client = _app.Connect();
            _app.Open(client, "R7DocumentCreate", File("new.docx"));
            _app.Open(client, "R7DocumentCreate", File("new.xlsx"));

            // Each created file must open as a zip package holding the main part of its format.
            using (ZipArchive docx = ZipFile.OpenRead(File("new.docx")))
                Assert.NotNull(docx.GetEntry("word/document.xml"));
            using (ZipArchive xlsx = ZipFile.OpenRead(File("new.xlsx")))
                Assert.NotNull(xlsx.GetEntry("xl/workbook.xml"));
            // Request is used instead of Open because Open would assert success; a .txt extension
            // is rejected.
            Assert.Equal("The file format is not supported", AppFixture.Error(_app.Request(client, "R7DocumentCreate", new { FileName = File("new.txt") })));
        }

        [Fact]
        public void ConnectFindsTheDocumentByFileName()
        {
            using PipeClient owner = _app.Connect();
            using PipeClient other = _app.Connect();
            string id = (string)_app.Open(owner, "R7DocumentOpen", File("connect.docx"))["Id"];

            // Connect matches the bare file name against the full path the owner opened, and hands
            // a second client the same Id.
            Assert.Equal(id, (string)JObject.Parse(_app.Request(other, "R7DocumentConnect", new { FileName = "connect.docx" }))["Id"]);
            Assert.Equal("Document not found", AppFixture.Error(_app.Request(other, "R7DocumentConnect", new { FileName = "none.docx" })));
        }

        [Fact]
        public void SaveRepliesOnlyForUnknownDocuments()
        {
            using PipeClient client = _app.Connect();
            string id = (string)_app.Open(client, "R7DocumentOpen", File("save.docx"))["Id"];

            // A successful save sends no reply; replies come in order, so receiving Verify's reply
            // first proves none came for the save.
            client.Send("R7DocumentSave", $"{{\"Id\": \"{id}\"}}");
            client.Send("Verify", "ping");
            Assert.Equal("Verify\u001bpingOK", client.Receive());
            Assert.Equal("Document not found", AppFixture.Error(_app.Request(client, "R7DocumentSave", new { Id = "unknown" })));
        }

        [Fact]
        public void CloseRemovesTheDocument()
        {
            using PipeClient client = _app.Connect();
            string id = (string)_app.Open(client, "R7DocumentOpen", File("close.docx"))["Id"];

            Assert.Equal("OK", _app.Request(client, "R7DocumentClose", new { Id = id }));
            // After the first close removes it, the same Id is no longer found.
            Assert.Equal("Document not found", AppFixture.Error(_app.Request(client, "R7DocumentClose", new { Id = id })));
        }

        [Fact]
        public void CloseAllRemovesEveryDocument()
        {
            using PipeClient client = _app.Connect();
            _app.Open(client, "R7DocumentOpen", File("all1.docx"));
            _app.Open(client, "R7DocumentOpen", File("all2.docx"));

            // CloseAll empties the whole shared list, including documents that earlier tests in
            // the collection opened.
            Assert.Equal("OK", _app.Request(client, "CloseAll", new { }));
            Assert.Empty(App.cWork.ListDocuments);
        }
    }
}

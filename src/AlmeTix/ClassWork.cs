/*
 * Bridges named-pipe clients and a document editor plugin. AddClientMessage queues pipe messages,
 * and one background thread started by Start hands each command to a handler and writes the reply
 * back on the same connection. All handlers share ListDocuments, a synchronized registry of open
 * documents matched by Id, file name and process. The plugin side reaches the same registry
 * through createKey, which gives a document an Id, request, which hands out a pending command
 * once, and answer, which stores the result. The background loop then forwards stored answers to
 * each document's client pipe, so a command travels client, registry, plugin, registry, client.
 */
using Microsoft.CSharp.RuntimeBinder;
using NamedPipeWrapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SherpaOffice;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace AlmeTix
{
    public class ClassWork
    {
        /// <summary>
        /// Inbound queue filled by AddClientMessage and drained from index 0 by the message thread;
        /// the synchronized collection lets both threads touch it.
        /// </summary>
        private SynchronizedCollection<ClientMessage> ListMessages = new SynchronizedCollection<ClientMessage>();

        /// <summary>
        /// Registry shared by every handler and by createKey, answer and request. Entries are added
        /// on open, on create or for an unknown title in createKey, and removed on close, by
        /// CloseAll or when their process has exited.
        /// </summary>
        public SynchronizedCollection<SherpaOffice.OfficeDocument> ListDocuments = new SynchronizedCollection<SherpaOffice.OfficeDocument>();

        /// <summary>
        /// Created on the message thread when the loop starts, so it is null until Start has run
        /// and is used only by handlers on that thread.
        /// </summary>
        ClassR7 cR7;

        /// <summary>
        /// Checked once per loop pass; setting it lets the thread finish its current pass and then
        /// exit.
        /// </summary>
        public bool WorkStop = false;

        Thread ThreadMessages;
        public void Start()
        {
            ThreadMessages = new Thread(ThreadMessagesProcessed);
            // Background thread, so it does not keep the process alive at exit.
            ThreadMessages.IsBackground = true;
            ThreadMessages.Start();
        }
        private void ThreadMessagesProcessed()
        {
            cR7 = new ClassR7();
            while (!WorkStop)
            {
                // 100 ms polling delay between passes, so a queued message or a stored answer
                // waits up to about that long.
                System.Threading.Thread.Sleep(100);

                for (int i = 0; i < ListMessages.Count; i++)
                {
                    // Always takes the oldest message, so messages are handled in arrival order.
                    ClientMessage m = ListMessages[0];
                    ListMessages.RemoveAt(0);

                    // Wire format is command|||payload, so "Verify|||abc" gives ["Verify", "abc"].
                    // Empty pieces are dropped, so "|||abc" yields one piece and is ignored, and
                    // anything after a second separator is not used.
                    string[] arr = m.message.Split(new string[] { "|||" }, StringSplitOptions.RemoveEmptyEntries);

                    if (arr.Length >= 2)
                        ProcessedMessage(m.connection, arr[0], arr[1]);
                }


                // Relays answers set by the plugin through answer() back to the client pipe that
                // owns the document. The flag is cleared before sending, so each answer is pushed
                // once, and an exception for one document does not stop the others. An answer for a
                // document with no client yet waits until R7DocumentConnect attaches one.
                for (int i = 0; i < ListDocuments.Count; i++)
                {
                    try
                    {
                        var doc = ListDocuments[i];
                        if (doc.IsSendAnswer && doc.Connection != null)
                        {
                            doc.IsSendAnswer = false;
                            var request = new SherpaOffice.DataRequest { Id = doc.Id, Command = doc.Command, Answer = doc.Answer };

                            var ase = JsonConvert.SerializeObject(request);

                            // Frame is "CallCommand", ESC, then the JSON, the same
                            // command-ESC-payload shape that ProcessedMessage uses for replies;
                            // the trailing ESC added by the loop is trimmed below.
                            string message = "";
                            foreach (string s in new string[] { "CallCommand", ase })
                                message += s + "\u001b";

                            if (message.Length > 0)
                                message = message.Substring(0, message.Length - 1);
                            doc.Connection.PushMessage(message);
                        }
                    }
                    catch
                    { }
                }
            }
        }
        /// <summary>
        /// Only sets the flag and does not wait for the thread, so a pass already in progress may
        /// still send messages.
        /// </summary>
        public void Stop()
        {
            WorkStop = true;
        }

        /// <summary>
        /// Only enqueues and returns at once; the message thread processes the entry later.
        /// </summary>
        internal void AddClientMessage(NamedPipeWrapper.NamedPipeConnection<string, string> connection, string message)
        {
            ListMessages.Add(new ClientMessage { connection = connection, message = message});
        }

        public class ClientMessage
        {
            public NamedPipeWrapper.NamedPipeConnection<string, string> connection;
            public string message = "";
        }

        /// <summary>
        /// Builds an error reply by creating T through its parameterless constructor and setting
        /// IsError and ErrorMessage dynamically; T must expose both as writable members or the
        /// runtime binder throws. Every caller here uses OfficeDocument, giving the JSON of a
        /// document with only the error fields filled.
        /// </summary>
        private string GenerateAnswerError<T>(string message)
        {
            dynamic answer = Activator.CreateInstance(typeof(T));

            answer.IsError = true;
            answer.ErrorMessage = message;

            return JsonConvert.SerializeObject(answer, Formatting.None);
        }

        private void ProcessedMessage(NamedPipeWrapper.NamedPipeConnection<string, string> connection, string command, string message)
        {
            try
            {
                string response = "";
                if (command == "CloseAll")
                    response = CloseAll(command, message);
                else if (command == "Verify")
                    response = Verify(command, message);
                else if (command == "R7DocumentConnect")
                    response = R7DocumentConnect(connection, command, message);
                else if (command == "R7DocumentOpen")
                    response = R7DocumentOpen(connection, command, message);
                else if (command == "R7DocumentCreate")
                    response = R7DocumentCreate(connection, command, message);
                else if (command == "R7DocumentClose")
                    response = R7DocumentClose(connection, command, message);
                else if (command == "R7DocumentSave")
                    response = R7DocumentSave(connection, command, message);
                else if (command == "CallCommand")
                    response = CallCommand(connection, command, message);

                // Handlers that return an empty string, such as Save or CallCommand on success,
                // send no reply here; the result of CallCommand arrives later through the answer
                // relay.
                if (response.Length > 0)
                {
                    string message2 = "";
                    foreach (string s in new string[] {command, response})
                        message2 += s + "\u001b";

                    if (message2.Length > 0)
                        message2 = message2.Substring(0, message2.Length - 1);
                    connection.PushMessage(message2);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// cR7 receives the request by reference and reports back through its IsError,
        /// ErrorMessage, Id, ProcessId and FileName fields. On success the document is registered
        /// with the calling connection, so later answers for it go back to this client. The reply
        /// carries Id and FileName but not ProcessId.
        /// </summary>
        private string R7DocumentCreate(NamedPipeWrapper.NamedPipeConnection<string, string> connection, string command, string message)
        {
            try
            {
                var json = JsonConvert.DeserializeObject<SherpaOffice.DataRequest>(message);

                cR7.R7DocumentCreate(ref json);

                if (json.IsError)
                {
                    return GenerateAnswerError<SherpaOffice.OfficeDocument>(json.ErrorMessage);
                }
                else
                {
                    var doc = new SherpaOffice.OfficeDocument { Id = json.Id, ProcessId = json.ProcessId, FileName = json.FileName, Connection = connection };
                    ListDocuments.Add(doc);

                    var answer = new SherpaOffice.OfficeDocument
                    {
                        IsError = json.IsError,
                        ErrorMessage = json.ErrorMessage,
                        Id = json.Id,
                        FileName = json.FileName,
                    };

                    return JsonConvert.SerializeObject(answer);
                }
            }
            catch (Exception e)
            {
                return GenerateAnswerError<SherpaOffice.OfficeDocument>(e.Message);
            }
        }
        private string R7DocumentClose(NamedPipeWrapper.NamedPipeConnection<string, string> connection, string command, string message)
        {
            try
            {
                var json = JsonConvert.DeserializeObject<SherpaOffice.DataRequest>(message);

                // A miss on the Id produces an error reply instead of "OK".
                var doc = ListDocuments.GetById(json.Id);
                if (doc == null)
                {
                    return GenerateAnswerError<SherpaOffice.OfficeDocument>($"Document not found");
                }

                // CloseMainWindow only asks the editor window to close. A process that cannot be
                // found throws, the exception is ignored, and the entry is removed either way.
                if (doc.ProcessId > 0)
                {
                    try
                    {
                        Process proc = Process.GetProcessById(doc.ProcessId);
                        proc.CloseMainWindow();
                    }
                    catch
                    {
                    }
                }
                ListDocuments.Remove(doc);

                return "OK";
            }
            catch (Exception e)
            {
                return GenerateAnswerError<SherpaOffice.OfficeDocument>(e.Message);
            }
        }
        /// <summary>
        /// Only checks that the Id is registered: a known document gets an empty result, so no
        /// reply is sent, while an unknown one gets an error reply.
        /// </summary>
        private string R7DocumentSave(NamedPipeWrapper.NamedPipeConnection<string, string> connection, string command, string message)
        {
            try
            {
                var json = JsonConvert.DeserializeObject<SherpaOffice.DataRequest>(message);

                var doc = ListDocuments.GetById(json.Id);
                if (doc == null)
                {
                    return GenerateAnswerError<SherpaOffice.OfficeDocument>($"Document not found");
                }

                return "";
            }
            catch (Exception e)
            {
                return GenerateAnswerError<SherpaOffice.OfficeDocument>(e.Message);
            }
        }
        /// <summary>
        /// Matches by file name rather than Id, so a client can attach to an entry that createKey
        /// registered with no connection. Replacing Connection sends all later answers for that
        /// document to this client.
        /// </summary>
        private string R7DocumentConnect(NamedPipeWrapper.NamedPipeConnection<string, string> connection, string command, string message)
        {
            try
            {
                var json = JsonConvert.DeserializeObject<SherpaOffice.DataRequest>(message);

                var doc = ListDocuments.GetByTitle(json.FileName);

                if (doc == null)
                {
                    return GenerateAnswerError<SherpaOffice.OfficeDocument>($"Document not found");
                }

                doc.Connection = connection;

                var answer = new SherpaOffice.OfficeDocument
                {
                    IsError = doc.IsError,
                    ErrorMessage = doc.ErrorMessage,
                    Id = doc.Id,
                    FileName = doc.FileName,
                };

                return JsonConvert.SerializeObject(answer);
            }
            catch (Exception e)
            {
                return GenerateAnswerError<SherpaOffice.OfficeDocument>(e.Message);
            }
        }
        /// <summary>
        /// Stores the command for request to hand out, and a later command overwrites one not yet
        /// taken. The lock pairs with the one in request, so its read-and-clear cannot interleave
        /// with this write.
        /// </summary>
        private string CallCommand(NamedPipeWrapper.NamedPipeConnection<string, string> connection, string command, string message)
        {
            try
            {
                var json = JsonConvert.DeserializeObject<SherpaOffice.DataRequest>(message);

                var doc = ListDocuments.GetById(json.Id);

                if (doc == null)
                {
                    return GenerateAnswerError<SherpaOffice.OfficeDocument>($"Document not found");
                }

                lock (doc)
                    doc.Command = json.Command;

                return "";
            }
            catch (Exception e)
            {
                return GenerateAnswerError<SherpaOffice.OfficeDocument>(e.Message);
            }
        }

        /// <summary>
        /// Same flow as R7DocumentCreate, except that the reply also carries ProcessId, the value
        /// R7DocumentClose and CloseAll use to close the editor window.
        /// </summary>
        private string R7DocumentOpen(NamedPipeWrapper.NamedPipeConnection<string, string> connection, string command, string message)
        {
            try
            {
                var json = JsonConvert.DeserializeObject<SherpaOffice.DataRequest>(message);
                
                cR7.R7DocumentOpen(ref json);
                
                if (json.IsError)
                {
                    return GenerateAnswerError<SherpaOffice.OfficeDocument>(json.ErrorMessage);
                }
                else
                {
                    var doc = new SherpaOffice.OfficeDocument { Id = json.Id, ProcessId = json.ProcessId, FileName = json.FileName, Connection = connection };
                    ListDocuments.Add(doc);

                    var answer = new SherpaOffice.OfficeDocument
                    {
                        IsError = json.IsError,
                        ErrorMessage = json.ErrorMessage,
                        Id = json.Id,
                        ProcessId = json.ProcessId,
                        FileName = json.FileName,
                    };

                    return JsonConvert.SerializeObject(answer);
                }
            }
            catch (Exception e)
            {
                return GenerateAnswerError<SherpaOffice.OfficeDocument>(e.Message);
            }
        }


        

        /// <summary>
        /// Echo check: payload "abc" returns "abcOK", and an empty payload returns "OK".
        /// </summary>
        private string Verify(string command, string message)
        {
            return message + "OK";
        }

        /// <summary>
        /// The i--, i++ pair leaves i at 0, so each pass closes and removes the first entry until
        /// Count reaches 0; three entries take three passes. Close failures are ignored and the
        /// reply is always "OK".
        /// </summary>
        private string CloseAll(string command, string message)
        {
            for (int i = 0; i < ListDocuments.Count; i--, i++)
            {
                if (ListDocuments[i].ProcessId > 0)
                {
                    try
                    {
                        Process proc = Process.GetProcessById(ListDocuments[i].ProcessId);
                        proc.CloseMainWindow();
                    }
                    catch
                    {
                    }
                }
                ListDocuments.RemoveAt(i);
            }

            return "OK";
        }



        /// <summary>
        /// Maps the docTitle from JSON to a key: the matching or newly created registry entry gets
        /// a new GUID if its Id is empty, and the result is {"s_key": "&lt;Id&gt;"}. An empty
        /// string signals a failure; parse errors are logged.
        /// </summary>
        internal string createKey(string json)
        {
            try
            {
                if (App.IsLorrotixTest)
                    App.Logger.Log("createKey: " + json);

                dynamic jsonResult = JsonConvert.DeserializeObject<object>(json);

                // string.Format renders a null docTitle as an empty string instead of throwing.
                string filePath = string.Format("{0}", jsonResult.docTitle);

                // May create and register a new document entry when no existing one matches the
                // title. The list is locked meanwhile, so the message thread cannot change it.
                SherpaOffice.OfficeDocument doc;
                lock (ListDocuments.SyncRoot)
                    doc = GetDocument(filePath);
                if (doc == null)
                    return "";

                if(doc.Id.IsEmpty())
                    doc.Id = Guid.NewGuid().ToString();

                App.Logger.Log($"doc id: {doc.Id}");

                return $"{{\"s_key\": \"{doc.Id}\"}}";
            }
            catch (Exception e)
            {
                App.Logger.Error(e);
                return "";
            }
        }

        /// <summary>
        /// Resolves a title to a registry entry, creating one if needed; the caller holds the
        /// SyncRoot lock, because this method both removes and adds entries.
        /// </summary>
        private SherpaOffice.OfficeDocument GetDocument(string docTitle)
        {
            // проверка процесса объекта на то, что он запущен
            for (int i = 0; i < ListDocuments.Count; i++)
            {
                if (!Extensions.ProcessExists(ListDocuments[i].ProcessId))
                {
                    // RemoveAt shifts the next entry into slot i, so i-- makes the loop recheck
                    // that slot instead of skipping it.
                    ListDocuments.RemoveAt(i);
                    i--;
                }
            }
            // ищем существующий объект без значения Id
            foreach (var doc in ListDocuments)
            {
                // Entries without an Id are searched first, so an entry still waiting for a key is
                // reused before any keyed entry with the same file name.
                if (!doc.Id.IsNotEmpty())
                {
                    // Compares only the file-name part and ignores case, so FileName
                    // "C:\docs\Report.docx" matches title "report.DOCX".
                    if (Path.GetFileName(doc.FileName).Equals(docTitle, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return doc;
                    }
                }
            }

            foreach (var doc in ListDocuments)
            {
                if (Path.GetFileName(doc.FileName).Equals(docTitle, StringComparison.InvariantCultureIgnoreCase))
                {
                    return doc;
                }
            }
            // With no match, a new entry is bound to the process from GetFirstEditor and gets no
            // client connection until R7DocumentConnect attaches one.
            var doc2 = new SherpaOffice.OfficeDocument { FileName = docTitle, ProcessId = Extensions.GetFirstEditor(), Connection = null };
            ListDocuments.Add(doc2);

            return doc2;
        }

        /// <summary>
        /// Stores the plugin's message on the document whose Id equals s_id and raises
        /// IsSendAnswer, which the message thread then relays. An unknown id or a parse error gives
        /// an empty string, and success gives {"result": "OK"}.
        /// </summary>
        internal string answer(string json)
        {
            try
            {
                if (App.IsLorrotixTest)
                    App.Logger.Log("answer: " + json);

                dynamic jsonResult = JsonConvert.DeserializeObject<object>(json);

                string success = string.Format("{0}", jsonResult.success);
                string s_key = string.Format("{0}", jsonResult.s_id);
                string message = string.Format("{0}", jsonResult.message);

                var doc = ListDocuments.GetById(s_key);
                if (doc == null)
                    return "";

                doc.Answer = message;
                doc.IsSendAnswer = true;

                return "{\"result\": \"OK\"}";

            }
            catch (Exception e)
            {
                App.Logger.Error(e);
                return "";
            }
        }

        /// <summary>
        /// Returns the pending command as {"cmd": "..."} for the document whose Id equals s_id. It
        /// returns an empty string when no command is pending, the id is unknown or parsing fails.
        /// </summary>
        internal string request(string json)
        {
            try
            {
                if (App.IsLorrotixTest)
                    App.Logger.Log("request: " + json);

                dynamic jsonResult = JsonConvert.DeserializeObject<object>(json);

                string s_key = string.Format("{0}", jsonResult.s_id);

                var doc = ListDocuments.GetById(s_key);
                if (doc == null || doc.Command.IsEmpty())
                    return "";

                dynamic result = new ExpandoObject();
                // The command is cleared once handed out, under the same lock as CallCommand, so
                // each command reaches the plugin only once and a newer one is not lost.
                lock (doc)
                {
                    result.cmd = doc.Command;
                    doc.Command = "";
                }

                return JsonConvert.SerializeObject(result);
            }
            catch (Exception e)
            {
                App.Logger.Error(e);
                return "";
            }
        }
    }
}

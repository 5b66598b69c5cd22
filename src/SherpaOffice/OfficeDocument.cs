using NamedPipeWrapper;
using Newtonsoft.Json;

namespace SherpaOffice
{
    /// <summary>
    /// A document open in an editor, with the client connection that its answers go to.
    /// </summary>
    public class OfficeDocument
    {
        public string Id { get; set; }
        public int ProcessId { get; set; }
        public string FileName { get; set; }
        public string Command { get; set; }
        public string Answer { get; set; }
        public bool IsError { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsSendAnswer { get; set; }

        [JsonIgnore]
        public NamedPipeConnection<string, string> Connection { get; set; }
    }
}

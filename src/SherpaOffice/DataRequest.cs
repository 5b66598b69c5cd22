namespace SherpaOffice
{
    /// <summary>
    /// A client's request for one document, as it comes over the pipe; ClassR7 fills in the reply.
    /// </summary>
    public class DataRequest
    {
        public string FileName { get; set; }
        public string Id { get; set; }
        public int ProcessId { get; set; }
        public string Command { get; set; }
        public string Answer { get; set; }
        public bool IsError { get; set; }
        public string ErrorMessage { get; set; }
    }
}

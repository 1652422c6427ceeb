namespace IxviTra.Adapter.ReceiveToScanModel
{
    /// <summary>
    /// A data-platform task: Parameter1 is the begin date, Parameter2 the end date, Parameter3 the
    /// page and Reserve3 the page size.
    /// </summary>
    public class TaskMessage
    {
        public string TaskID { get; set; }
        public string TaskType { get; set; }
        public string Parameter1 { get; set; }
        public string Parameter2 { get; set; }
        public string Parameter3 { get; set; }
        public string Reserve3 { get; set; }
    }

    /// <summary>The Head of the data platform's reply.</summary>
    public class ResponseHead
    {
        public string AckCode { get; set; }
        public string AckMessage { get; set; }
    }
}

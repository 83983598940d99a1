namespace Alachisoft.NCache.Common.Licensing.Response
{
    /// <summary>
    /// Reply to an evaluation request: Updated with the issued key when the evaluation was granted,
    /// otherwise the error the service gave.
    /// </summary>
    public class EvaluationResponse : WebResponseBase
    {
        public bool Updated { get; set; }
        public string Key { get; set; }
        public string Message { get; set; }
        public string Error { get; set; }
    }
}

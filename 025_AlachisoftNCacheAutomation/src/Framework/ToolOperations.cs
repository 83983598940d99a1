namespace Alachisoft.NCache.Tools.Common
{
    /// <summary>Where a tool's operations report their errors.</summary>
    public delegate void LogErrors(string message);

    /// <summary>Operations the tools share.</summary>
    public class ToolOperations
    {
    }
}

namespace Alachisoft.NCMonitor.Components.Util.APILogging
{
    /// <summary>Set while the monitor's windows are being closed, so late results are not delivered to them.</summary>
    public static class DisposeOnWindows
    {
        public static bool Dispose { get; set; }
    }
}

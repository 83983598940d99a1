namespace Alachisoft.NCMonitor.Components.Util
{
    /// <summary>Small checks the monitor's dialogs share.</summary>
    public static class HelperMethods
    {
        /// <summary>True when the text is null, empty or only white space.</summary>
        public static bool IsNullOrWhiteSpace(string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }
    }
}

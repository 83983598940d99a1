using System.Diagnostics;
using System.Text;

namespace Alachisoft.NCache.Common
{
    /// <summary>Records an evaluation registration in the node's event log.</summary>
    public static class EvaluationInfoLogger
    {
        /// <summary>Logs who registered the evaluation; empty parts are left out of the entry.</summary>
        public static void LogEvaluationInformation(string email, string firstName, string lastName, string company, string installType)
        {
            StringBuilder message = new StringBuilder("Evaluation registered");
            Append(message, "email", email);
            Append(message, "name", (firstName + " " + lastName).Trim());
            Append(message, "company", company);
            Append(message, "install type", installType);
            AppUtil.LogEvent(message.ToString(), EventLogEntryType.Information);
        }

        private static void Append(StringBuilder message, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
                message.Append("; ").Append(name).Append(": ").Append(value);
        }
    }
}

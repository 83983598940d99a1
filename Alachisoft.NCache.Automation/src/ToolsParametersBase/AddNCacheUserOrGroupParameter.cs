using System.Management.Automation;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    /// <summary>
    /// Parameters of Add-NCacheUserOrGroup: those of every security change, and the distinguished name
    /// of the user or group, by which the directory entry is found.
    /// </summary>
    public class AddNCacheUserOrGroupParameter : UpdateSecurityParametersBase
    {
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the distinguished name of the user or group.")]
        [CLIArgument("dn", "user-or-group-dn", "Specifies the distinguished name of the user or group.")]
        public string UserOrGroupDN { get; set; }
    }
}

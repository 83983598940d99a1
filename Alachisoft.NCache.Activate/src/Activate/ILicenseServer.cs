using Alachisoft.NCache.Common.Licensing.Request;
using Alachisoft.NCache.Common.Licensing.Response;

namespace Alachisoft.NCache.Activate
{
    /// <summary>The licensing service an on-premises machine activates and deactivates with.</summary>
    public interface ILicenseServer
    {
        ActivateOnPremMachineResponse Activate(ActivateOnPremMachineRequest request);
        ActivateOnPremMachineResponse DeActivate(ActivateOnPremMachineRequest request);
    }
}

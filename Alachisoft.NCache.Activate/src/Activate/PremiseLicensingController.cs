/*
 * Passes an on-premises activation request to a PremiseLicensingServer, calling Activate for the
 * Activate action and DeActivate for every other action value.
 */
using Alachisoft.NCache.Common.Licensing.Request;
using Alachisoft.NCache.Common.Licensing.Response;

namespace Alachisoft.NCache.Activate
{
   
    public class PremiseLicensingController
    {
        ILicenseServer LicesingServer = new PremiseLicensingServer();
        public ActivateOnPremMachineResponse ActivateMachine(ActivateOnPremMachineRequest req)
        {
            ActivateOnPremMachineResponse response = new ActivateOnPremMachineResponse();
            try
            {
                if (req.Action == ActivationAction.Activate)
                {
                    response = LicesingServer.Activate(req);
                }
                else
                    response = LicesingServer.DeActivate(req);
            }
            catch (System.Exception ex)
            {
                // If the server call throws, the message goes on the empty response created before
                // the try, so callers get a response object instead of an exception.
                response.Error = ex.Message;
            }
               
            return response;
        }
    }
}

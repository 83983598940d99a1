/*
 * Server report view that uses the base controller's behaviour unchanged.
 */
using Alachisoft.NCMonitor.Components.Controller.NCache;

namespace Alachisoft.NCMonitor.Components.Controller.NCache.Server
{
    class ServerReportViewController:ReportViewControllerBase
    {
    }
}

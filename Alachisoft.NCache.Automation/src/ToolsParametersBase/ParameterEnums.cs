/*
 * Tool parameter choices: client configuration format, OpenTelemetry on or off as True and False,
 * and its transport protocol.
 */
namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public enum ClientConfigurationFormat
    {
        Json,
        Xml
    }

    public enum OpenTelemetryState
    {
        True,
        False
    }
    public enum OpenTelemetryProtocol
    {
        Grpc,
        Http,
        Https
    }
}

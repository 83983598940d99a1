using System.Collections.Generic;

namespace Alachisoft.NCache.SocketServer.Resp.Compatibility
{
    /// <summary>
    /// OSS compatibility commands deliberately deferred from the first
    /// RESP implementation.  Forward declarations are side-effect free and let
    /// routes be added one feature file at a time without changing dispatch.
    /// </summary>
    internal interface IRespGeoCommands
    {
        /// <summary>
        /// All geo commands reply "not supported". The _RO variants share a method with their
        /// writable form through the readOnly flag.
        /// </summary>
        [RespCommand("GEOADD")] long GeoAdd(string key, RespArgs args) => throw RespNotSupported.For("GEOADD");
        [RespCommand("GEOPOS")] RespReply GeoPosition(string key, IList<byte[]> members) => throw RespNotSupported.For("GEOPOS");
        [RespCommand("GEODIST")] double? GeoDistance(string key, byte[] first, byte[] second, string unit) => throw RespNotSupported.For("GEODIST");
        [RespCommand("GEOHASH")] IList<byte[]> GeoHash(string key, IList<byte[]> members) => throw RespNotSupported.For("GEOHASH");
        [RespCommand("GEOSEARCH")] RespReply GeoSearch(string key, RespArgs args) => throw RespNotSupported.For("GEOSEARCH");
        [RespCommand("GEOSEARCHSTORE")] long GeoSearchAndStore(string destination, string key, RespArgs args) => throw RespNotSupported.For("GEOSEARCHSTORE");
        [RespCommand("GEORADIUS", "GEORADIUS_RO")] RespReply GeoRadius(string key, RespArgs args, bool readOnly) => throw RespNotSupported.For("GEORADIUS");
        [RespCommand("GEORADIUSBYMEMBER", "GEORADIUSBYMEMBER_RO")] RespReply GeoRadiusByMember(string key, RespArgs args, bool readOnly) => throw RespNotSupported.For("GEORADIUSBYMEMBER");
    }
}

// Stand-in for Lextm.SharpSnmpLib (not served): SNMP v1 and v2c messages (version, community, PDU)
// with their BER encoding and parsing. v3 messages are refused when parsed.
using System.Collections.Generic;
using System.IO;

namespace Lextm.SharpSnmpLib
{
    public enum VersionCode
    {
        V1 = 0,
        V2 = 1,
        V3 = 3
    }

    /// <summary>
    /// Only the v1 error codes up to GenError are defined here. SharpSnmpLib's ErrorCode also has
    /// the v2c codes, from NoAccess up to InconsistentName.
    /// </summary>
    public enum ErrorCode
    {
        NoError = 0,
        TooBig = 1,
        NoSuchName = 2,
        BadValue = 3,
        ReadOnly = 4,
        GenError = 5
    }
}

namespace Lextm.SharpSnmpLib.Messaging
{
    /// <summary>
    /// A protocol data unit. For GETBULK the two middle fields are non-repeaters and
    /// max-repetitions instead of error status and index.
    /// </summary>
    public interface ISnmpPdu
    {
        SnmpType TypeCode { get; }

        int RequestId { get; }

        int ErrorStatus { get; }

        int ErrorIndex { get; }

        IList<Variable> Variables { get; }
    }

    public interface ISnmpMessage
    {
        VersionCode Version { get; }

        OctetString Community { get; }

        ISnmpPdu Pdu { get; }

        byte[] ToBytes();
    }

    /// <summary>
    /// One class serves every PDU kind, told apart only by TypeCode, whereas SharpSnmpLib has a
    /// class for each kind, such as GetRequestPdu, GetBulkRequestPdu and ResponsePdu.
    /// </summary>
    public sealed class SnmpPdu : ISnmpPdu
    {
        public SnmpPdu(SnmpType typeCode, int requestId, int errorStatus, int errorIndex, IList<Variable> variables)
        {
            TypeCode = typeCode;
            RequestId = requestId;
            ErrorStatus = errorStatus;
            ErrorIndex = errorIndex;
            Variables = variables;
        }

        public SnmpType TypeCode { get; }

        public int RequestId { get; }

        public int ErrorStatus { get; }

        public int ErrorIndex { get; }

        public IList<Variable> Variables { get; }

        internal void AppendBytesTo(Stream stream)
        {
            var content = new MemoryStream();
            Ber.Write(content, SnmpType.Integer32, Ber.EncodeInteger(RequestId));
            Ber.Write(content, SnmpType.Integer32, Ber.EncodeInteger(ErrorStatus));
            Ber.Write(content, SnmpType.Integer32, Ber.EncodeInteger(ErrorIndex));
            var list = new MemoryStream();
            foreach (Variable variable in Variables)
            {
                var pair = new MemoryStream();
                variable.Id.AppendBytesTo(pair);
                variable.Data.AppendBytesTo(pair);
                Ber.Write(list, SnmpType.Sequence, pair.ToArray());
            }
            Ber.Write(content, SnmpType.Sequence, list.ToArray());
            Ber.Write(stream, TypeCode, content.ToArray());
        }

        internal static SnmpPdu Read(Stream stream)
        {
            MemoryStream content = DataFactory.ReadConstructed(stream, out SnmpType tag);
            int requestId = ReadInt(content);
            int errorStatus = ReadInt(content);
            int errorIndex = ReadInt(content);
            MemoryStream list = DataFactory.ReadConstructed(content, out SnmpType listTag);
            if (listTag != SnmpType.Sequence)
                throw new SnmpException("SNMP: variable bindings are not a sequence");
            var variables = new List<Variable>();
            while (list.Position < list.Length)
            {
                MemoryStream pair = DataFactory.ReadConstructed(list, out SnmpType pairTag);
                if (pairTag != SnmpType.Sequence)
                    throw new SnmpException("SNMP: variable binding is not a sequence");
                var id = DataFactory.Read(pair) as ObjectIdentifier;
                if (id == null)
                    throw new SnmpException("SNMP: variable binding without a name");
                variables.Add(new Variable(id, DataFactory.Read(pair)));
            }
            return new SnmpPdu(tag, requestId, errorStatus, errorIndex, variables);
        }

        private static int ReadInt(Stream stream)
        {
            var value = DataFactory.Read(stream) as Integer32;
            if (value == null)
                throw new SnmpException("SNMP: PDU field is not an integer");
            return value.ToInt32;
        }
    }

    /// <summary>A v1 or v2c message: version, community and one PDU.</summary>
    public sealed class SnmpMessage : ISnmpMessage
    {
        public SnmpMessage(VersionCode version, OctetString community, SnmpPdu pdu)
        {
            Version = version;
            Community = community;
            Pdu = pdu;
        }

        public VersionCode Version { get; }

        public OctetString Community { get; }

        public ISnmpPdu Pdu { get; }

        public byte[] ToBytes()
        {
            var content = new MemoryStream();
            Ber.Write(content, SnmpType.Integer32, Ber.EncodeInteger((int)Version));
            Community.AppendBytesTo(content);
            ((SnmpPdu)Pdu).AppendBytesTo(content);
            var message = new MemoryStream();
            Ber.Write(message, SnmpType.Sequence, content.ToArray());
            return message.ToArray();
        }
    }

    /// <summary>
    /// Responses are built by this static method, whereas in SharpSnmpLib ResponseMessage is itself
    /// a message class made through its constructors.
    /// </summary>
    public static class ResponseMessage
    {
        /// <summary>The response to a request: same version, community and request id.</summary>
        public static SnmpMessage For(ISnmpMessage request, ErrorCode error, int errorIndex, IList<Variable> variables)
        {
            return new SnmpMessage(request.Version, request.Community,
                new SnmpPdu(SnmpType.ResponsePdu, request.Pdu.RequestId, (int)error, errorIndex, variables));
        }
    }

    public static class MessageFactory
    {
        /// <summary>Parses one datagram; throws SnmpException for v3 or malformed input.</summary>
        public static ISnmpMessage ParseMessage(byte[] buffer, int count)
        {
            var stream = new MemoryStream(buffer, 0, count);
            MemoryStream content = DataFactory.ReadConstructed(stream, out SnmpType tag);
            if (tag != SnmpType.Sequence)
                throw new SnmpException("SNMP: message is not a sequence");
            var version = DataFactory.Read(content) as Integer32;
            if (version == null)
                throw new SnmpException("SNMP: message has no version");
            // Any version other than v1 or v2c throws here, so v3 is refused, whereas SharpSnmpLib
            // parses v3 messages when given a user registry.
            if (version.ToInt32 != (int)VersionCode.V1 && version.ToInt32 != (int)VersionCode.V2)
                throw new SnmpException("SNMP: version " + version.ToInt32 + " is not served");
            var community = DataFactory.Read(content) as OctetString;
            if (community == null)
                throw new SnmpException("SNMP: message has no community");
            return new SnmpMessage((VersionCode)version.ToInt32, community, SnmpPdu.Read(content));
        }
    }
}

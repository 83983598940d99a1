using System;

using Alachisoft.NCache.Common.Module;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Extensibility.Client.RPC
{
    /// <summary>
    /// Contains the Remote procedure call information
    /// </summary>
    [Serializable]
    public class RPCCallInfo : ICompactSerializable
    {
        /// <summary>
        /// Unique id/ identification for the object
        /// </summary>
        public string ObjectUID { get; set; }

        /// <summary>
        /// Name of the method call or property
        /// </summary>
        public string Target { get; set; }

        /// <summary>
        /// Type of target i.e method call or property.
        /// </summary>
        public TargetType TargetType { get; set; }

        /// <summary>
        /// Arguments of the method or property call
        /// </summary>
        public object Arguments { get; set; }

        /// <summary>
        /// Overload method call identification. -1 Represent a non overloaded method call
        /// </summary>
        public int Overload { get; set; }

        /// <summary>
        /// Indicate whether this is a call to static method or not.
        /// </summary>
        public bool StaticCall { get; set; }

        /// <summary>
        /// Type of the target if it is static.
        /// </summary>
        public string StaticType { get; set; }

        public ExecutionContext OperationExecutionContext { get; set; }

        // A call travels to the module as one compact buffer (the modules read it with CompactBinaryFormatter).
        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(ObjectUID);
            writer.WriteObject(Target);
            writer.WriteObject(TargetType);
            writer.WriteObject(Arguments);
            writer.Write(Overload);
            writer.Write(StaticCall);
            writer.WriteObject(StaticType);
            writer.WriteObject(OperationExecutionContext);
        }

        public void Deserialize(CompactReader reader)
        {
            ObjectUID = reader.ReadObject() as string;
            Target = reader.ReadObject() as string;
            TargetType = (TargetType)reader.ReadObject();
            Arguments = reader.ReadObject();
            Overload = reader.ReadInt32();
            StaticCall = reader.ReadBoolean();
            StaticType = reader.ReadObject() as string;
            OperationExecutionContext = reader.ReadObject() as ExecutionContext;
        }
    }
}

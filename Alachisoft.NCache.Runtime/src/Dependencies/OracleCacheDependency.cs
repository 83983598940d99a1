/*
 * Describes an Oracle command whose result an item depends on: its connection string, command
 * text, command type and named OracleCmdParams. Serialize writes the two strings and the type,
 * then the parameter count and each name followed by that parameter's own body. Deserialize reads
 * them back in the same order into a fresh dictionary.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Alachisoft.NCache.Runtime.BinaryProtocol;
using Alachisoft.NCache.Runtime.BinaryProtocol.Dependencies;

namespace Alachisoft.NCache.Runtime.Dependencies
{
    /// <summary>
    /// Ties an item to the result of a Oracle command, which the server watches for change.
    /// Body: connection string, command text, command type, then the parameter count and each
    /// parameter's name and fields.
    /// </summary>
    public class OracleCacheDependency : CacheDependency
    {
        public OracleCacheDependency()
        {
        }

        public OracleCacheDependency(string connectionString, string commandText, OracleCommandType commandType, Dictionary<string, OracleCmdParams> commandParams)
        {
            ConnectionString = connectionString;
            CommandText = commandText;
            // OracleCommandType shares CommandType's numbers, so Text and StoredProcedure convert
            // by value.
            CommandType = (CommandType)(int)commandType;
            // A null dictionary becomes an empty one, so Serialize can always write Count and loop
            // over it. A parameterless instance gets the same default from the initializer below.
            CommandParams = commandParams ?? new Dictionary<string, OracleCmdParams>();
        }

        public string ConnectionString { get; private set; }

        public string CommandText { get; private set; }

        public CommandType CommandType { get; private set; } = CommandType.Text;

        public Dictionary<string, OracleCmdParams> CommandParams { get; private set; } = new Dictionary<string, OracleCmdParams>();

        public override DependencyType DependencyType => DependencyType.OracleDependency;

        /// <summary>
        /// Two length-prefixed strings, 4 bytes for the command type, and whatever
        /// DependencyTypesHelper.GetSize reports for the parameters. With a 20-byte connection
        /// string and a 10-byte command text, the fixed part is 24 + 14 + 4 = 42.
        /// </summary>
        public override int TotalSize => StringSize(ConnectionString) + StringSize(CommandText) + 4 + DependencyTypesHelper.GetSize(CommandParams);

        public override void Serialize(ref Span<byte> buffer)
        {
            BinaryProtocolUtils.WriteString(ref buffer, ConnectionString);
            BinaryProtocolUtils.WriteString(ref buffer, CommandText);
            BinaryProtocolUtils.Write(ref buffer, (int)CommandType);
            BinaryProtocolUtils.Write(ref buffer, CommandParams.Count);
            foreach (KeyValuePair<string, OracleCmdParams> parameter in CommandParams)
            {
                BinaryProtocolUtils.WriteString(ref buffer, parameter.Key);
                parameter.Value.Serialize(ref buffer);
            }
        }

        public override void Deserialize(ref Span<byte> buffer)
        {
            ConnectionString = BinaryProtocolUtils.ReadString(ref buffer);
            CommandText = BinaryProtocolUtils.ReadString(ref buffer);
            CommandType = (CommandType)BinaryProtocolUtils.ReadInt(ref buffer);
            int count = BinaryProtocolUtils.ReadInt(ref buffer);
            // A new dictionary replaces the old one, so deserializing into a used instance does
            // not merge parameters. A name repeated in the input makes Add throw.
            CommandParams = new Dictionary<string, OracleCmdParams>(count);
            for (int i = 0; i < count; i++)
            {
                string name = BinaryProtocolUtils.ReadString(ref buffer);
                OracleCmdParams parameter = new OracleCmdParams();
                parameter.Deserialize(ref buffer);
                CommandParams.Add(name, parameter);
            }
        }
    }
}

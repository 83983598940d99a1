/*
 * Describes a SQL Server command whose result an item depends on: connection string, command text,
 * command type, and SqlCmdParams keyed by name. On the wire, the strings and the type as an int
 * come first, then the parameter count and, for each parameter, its name and its own fields.
 * Deserialize reads the same sequence.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Alachisoft.NCache.Runtime.BinaryProtocol;
using Alachisoft.NCache.Runtime.BinaryProtocol.Dependencies;

namespace Alachisoft.NCache.Runtime.Dependencies
{
    /// <summary>
    /// Ties an item to the result of a SQL Server command, which the server watches for change.
    /// Body: connection string, command text, command type, then the parameter count and each
    /// parameter's name and fields.
    /// </summary>
    public class SqlCacheDependency : CacheDependency
    {
        public SqlCacheDependency()
        {
        }

        public SqlCacheDependency(string connectionString, string commandText, SqlCommandType commandType, Dictionary<string, SqlCmdParams> commandParams)
        {
            ConnectionString = connectionString;
            CommandText = commandText;
            // SqlCommandType uses CommandType's numbers (Text 1, StoredProcedure 4), so the cast
            // keeps the meaning.
            CommandType = (CommandType)(int)commandType;
            // Null parameters turn into an empty dictionary, so Count and the loop in Serialize
            // need no null check.
            CommandParams = commandParams ?? new Dictionary<string, SqlCmdParams>();
        }

        public string ConnectionString { get; private set; }

        public string CommandText { get; private set; }

        public CommandType CommandType { get; private set; } = CommandType.Text;

        public Dictionary<string, SqlCmdParams> CommandParams { get; private set; } = new Dictionary<string, SqlCmdParams>();

        public override DependencyType DependencyType => DependencyType.SqlDependency;

        /// <summary>
        /// With a 12-byte connection string and an 8-byte command text, the strings take 16 + 12
        /// and the command type 4. That makes 32 bytes before whatever
        /// DependencyTypesHelper.GetSize adds for the parameters.
        /// </summary>
        public override int TotalSize => StringSize(ConnectionString) + StringSize(CommandText) + 4 + DependencyTypesHelper.GetSize(CommandParams);

        public override void Serialize(ref Span<byte> buffer)
        {
            BinaryProtocolUtils.WriteString(ref buffer, ConnectionString);
            BinaryProtocolUtils.WriteString(ref buffer, CommandText);
            BinaryProtocolUtils.Write(ref buffer, (int)CommandType);
            BinaryProtocolUtils.Write(ref buffer, CommandParams.Count);
            foreach (KeyValuePair<string, SqlCmdParams> parameter in CommandParams)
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
            // The dictionary is rebuilt with capacity count rather than merged into, and a
            // duplicate name in the input makes Add throw ArgumentException.
            CommandParams = new Dictionary<string, SqlCmdParams>(count);
            for (int i = 0; i < count; i++)
            {
                string name = BinaryProtocolUtils.ReadString(ref buffer);
                SqlCmdParams parameter = new SqlCmdParams();
                parameter.Deserialize(ref buffer);
                CommandParams.Add(name, parameter);
            }
        }
    }
}

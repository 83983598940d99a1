using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>A call from one cluster member to another: the operation code, its operand and the value bytes that travel beside it.</summary>
    public class Function : ICompactSerializable
    {
        private byte _opcode;
        private object _operand;
        private bool _excludeSelf = true;
        private object[] _userPayload;
        private bool _cancellable;

        public Function()
        {
        }

        public Function(byte opcode, object operand)
        {
            _opcode = opcode;
            _operand = operand;
        }

        /// <summary><paramref name="excludeSelf"/>: a call to all members leaves out the caller.</summary>
        public Function(int opcode, object operand) : this((byte)opcode, operand)
        {
        }

        public Function(byte opcode, object operand, bool excludeSelf) : this(opcode, operand)
        {
            _excludeSelf = excludeSelf;
        }

        public byte Opcode => _opcode;

        public object Operand => _operand;

        public bool ExcludeSelf => _excludeSelf;

        public object[] UserPayload
        {
            get { return _userPayload; }
            set { _userPayload = value; }
        }

        /// <summary>The caller may stop waiting for the reply of a long call.</summary>
        public bool Cancellable
        {
            get { return _cancellable; }
            set { _cancellable = value; }
        }

        /// <summary>Whether the caller waits for replies; a one-way call sets it false.</summary>
        public bool ResponseExpected { get; set; } = true;

        public override string ToString()
        {
            return "Function(" + _opcode + ")";
        }

        public void Deserialize(CompactReader reader)
        {
            _opcode = reader.ReadByte();
            _excludeSelf = reader.ReadBoolean();
            _cancellable = reader.ReadBoolean();
            _operand = reader.ReadObject();
            _userPayload = reader.ReadObject() as object[];
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(_opcode);
            writer.Write(_excludeSelf);
            writer.Write(_cancellable);
            writer.WriteObject(_operand);
            writer.WriteObject(_userPayload);
        }
    }
}

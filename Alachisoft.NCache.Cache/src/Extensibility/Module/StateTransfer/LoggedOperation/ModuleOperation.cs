/*
 * Holds one recorded module call as four plain fields and writes them to, and rebuilds them from,
 * a compact stream in a fixed order. The parameterless constructor and the setters let Deserialize
 * or a caller fill an empty instance.
 */
using Alachisoft.NCache.Runtime.Serialization;
using Runtime = Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Common.Module;

namespace Alachisoft.NCache.Extensibility.Module.StateTransfer.LoggedOperation
{
    /// <summary>
    /// One recorded module call: the method name, an overload number, its arguments and its
    /// operation context.
    /// </summary>
    public class ModuleOperation : ICompactSerializable
    {
        /// <summary>
        /// Starts empty rather than null, so an instance built with the parameterless constructor
        /// still has a method name.
        /// </summary>
        private string _method = string.Empty;

        private int _overload;
        private object[] _arguments;
        private ModuleOperationContext _moduleOperationContext;

        /// <summary>
        /// Arguments and context stay null until set or deserialized.
        /// </summary>
        public ModuleOperation()
        {
        }

        /// <summary>
        /// The arguments array is stored by reference, so the caller's later changes to its
        /// elements show here.
        /// </summary>
        public ModuleOperation(string method, int overlaod, object[] arguments,
            ModuleOperationContext moduleOperationContext)
        {
            _method = method;
            _overload = overlaod;
            _arguments = arguments;
            _moduleOperationContext = moduleOperationContext;
        }

        public string Method
        {
            get { return _method; }
            set { _method = value; }
        }

        public int Overload
        {
            get { return _overload; }
            set { _overload = value; }
        }

        public object[] Arguments
        {
            get { return _arguments; }
            set { _arguments = value; }
        }

        public ModuleOperationContext OperationContext { get { return _moduleOperationContext; } set { _moduleOperationContext = value; } }

        /// <summary>
        /// The read order must match Serialize: method, overload, arguments, context. An arguments
        /// value that is not an object[] comes back as null.
        /// </summary>
        public void Deserialize(Runtime.Serialization.IO.CompactReader reader)
        {
            _method = reader.ReadString();
            _overload = reader.ReadInt32();
            _arguments = reader.ReadObject() as object[];
            _moduleOperationContext = reader.ReadObject() as ModuleOperationContext;
        }

        /// <summary>
        /// Method and overload use typed Write calls and need ReadString and ReadInt32 back.
        /// Arguments and context go through WriteObject.
        /// </summary>
        public void Serialize(Runtime.Serialization.IO.CompactWriter writer)
        {
            writer.Write(_method);
            writer.Write(_overload);
            writer.WriteObject(_arguments);
            writer.WriteObject(_moduleOperationContext);
        }
    }
}

using System;
using System.Collections.Generic;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.RPCFramework
{
    /// <summary>The arguments of a remote call, in the order of the method's parameters.</summary>
    [Serializable]
    public class TargetMethodParameter : ICompactSerializable
    {
        private List<object> _parameters = new List<object>();

        public List<object> ParameterList
        {
            get { return _parameters; }
        }

        public void AddParameter(object parameter)
        {
            _parameters.Add(parameter);
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(_parameters.Count);
            foreach (object parameter in _parameters)
                writer.WriteObject(parameter);
        }

        public void Deserialize(CompactReader reader)
        {
            int count = reader.ReadInt32();
            _parameters = new List<object>(count);
            for (int i = 0; i < count; i++)
                _parameters.Add(reader.ReadObject());
        }
    }
}

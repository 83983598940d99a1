/*
 * Carries the unique id and type name of a surrogate proxy object, plus an instance-creation
 * callback held only in memory. Compact serialization writes and reads just the two strings, so
 * the callback is unset on a deserialized copy. All three merge members throw
 * NotSupportedException.
 */
using Alachisoft.NCache.Common.Extensibility.Client.RPC.Impl;
using System;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Extensibility.Client.RPC
{
    [Serializable]
    public class SurrogateIdentifier : IMergable, ICompactSerializable
    {
        /// <summary>
        /// Excluded from both kinds of serialization, so the callback must be assigned again after
        /// a round trip before anything uses it.
        /// </summary>
        [NonSerialized]
        private CreateInstanceCallback _createInstanceCallback;

        /// <summary>
        /// Unique id of surrogate proxy object.
        /// </summary>
        public string ObjectUID { get; set; }

        /// <summary>
        /// Type name of surrogate proxy object
        /// </summary>
        public string TypeName { get; set; }
        public CreateInstanceCallback CreateInstanceCallback
        {
            get { return _createInstanceCallback; }
            set { _createInstanceCallback = value; }
        }

        #region IMergable Implementation

        public void BeginMerge()
        {
            throw new NotSupportedException();
        }

        public void EndMerge()
        {
            throw new NotSupportedException();
        }

        public IMergable MergeWith(IMergable input)
        {
            throw new NotSupportedException();
        }

        #endregion IMergable Implementation

        /// <summary>
        /// The field order here must match Deserialize: ObjectUID first, then TypeName.
        /// </summary>
        public void Serialize(CompactWriter writer)
        {
            writer.Write(ObjectUID);
            writer.Write(TypeName);
        }

        public void Deserialize(CompactReader reader)
        {
            ObjectUID = reader.ReadString();
            TypeName = reader.ReadString();
        }
    }
}

using System;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Runtime.Caching;

namespace Alachisoft.NCache.SocketServer.Command
{
    /// <summary>The value and flag of an item; <c>found</c> is false when the key holds nothing.</summary>
    internal class GetCommand : KeyValueCommand
    {
        protected override Response.Type ResponseType
        {
            get { return Response.Type.GET; }
        }

        protected override void Execute(Caching.Cache cache, Common.Protobuf.Command command, ValueResponse response)
        {
            ulong version = 0;
            object lockId = null;
            DateTime lockDate = DateTime.UtcNow;
            CompressedValueEntry entry = cache.GetGroup(command.keyCommand.key, new BitSet(), null, null, ref version, ref lockId, ref lockDate,
                TimeSpan.Zero, LockAccessType.IGNORE_LOCK, new ReadThruOptions((ReadMode)command.keyCommand.readMode, command.keyCommand.providerName), NewContext());
            Fill(response, entry);
            // A counter's entry holds a placeholder byte: its number goes as text, as RESP GET answers it, which the client reads as the type asked for.
            if (entry != null && entry.Type == EntryType.CounterValue)
            {
                response.flag = 128 | 64;
                response.data.Clear();
                response.data.Add(System.Text.Encoding.ASCII.GetBytes(cache.CounterGetOperation(new Common.DataTypes.Counter.Operations.CounterGetOperation(command.keyCommand.key, null, TimeSpan.Zero), NewContext()).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }
            response.version = version;
        }

        internal static void Fill(ValueResponse response, CompressedValueEntry entry)
        {
            UserBinaryObject value = entry == null ? null : entry.Value as UserBinaryObject;
            if (value == null) return;
            response.found = true;
            response.flag = entry.Flag != null ? entry.Flag.Data : 0;
            response.data.AddRange(value.DataList);
        }
    }
}

/*
 * Stores a client's item either as an add or, for an INSERT command, as an insert. A nonzero
 * absolute expiration takes precedence over a sliding one, and a dependency is combined with
 * either. The resulting version is written into the response.
 */
using System;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Common.Protobuf;

namespace Alachisoft.NCache.SocketServer.Command
{
    /// <summary>Adds an item, or with <see cref="Common.Protobuf.Command.Type.INSERT"/> stores it over what the key holds.</summary>
    internal class AddCommand : KeyValueCommand
    {
        /// <summary>
        /// This starts as ADD and switches to INSERT when an insert runs, and ResponseType reports
        /// it.
        /// </summary>
        private Response.Type _responseType = Response.Type.ADD;

        protected override Response.Type ResponseType
        {
            get { return _responseType; }
        }

        protected override void Execute(Caching.Cache cache, Common.Protobuf.Command command, ValueResponse response)
        {
            Common.Protobuf.AddCommand add = command.addCommand;
            object value = UserBinaryObject.CreateUserBinaryObject(add.data);
            BitSet flag = new BitSet((byte)add.flag);
            ExpirationHint expiration = null;
            // Zero means no expiration is set. A nonzero absolute time, in UTC ticks, wins, so a
            // sliding value sent alongside it is ignored. For example, absExpiration 0 with
            // sldExpiration 6000000000 gives a 600-second idle expiration.
            if (add.absExpiration != 0)
                expiration = FixedExpiration.Create(cache.Context.FakeObjectPool, new DateTime(add.absExpiration, DateTimeKind.Utc));
            else if (add.sldExpiration != 0)
                expiration = IdleExpiration.Create(cache.Context.FakeObjectPool, new TimeSpan(add.sldExpiration));
            ExpirationHint dependency = ProtobufHelper.GetDependencyHint(cache, add.key, add.dependency);
            if (dependency != null)
                expiration = expiration == null ? dependency : AggregateExpirationHint.Create(cache.Context.FakeObjectPool, expiration, dependency);

            if (command.type == Common.Protobuf.Command.Type.INSERT)
            {
                _responseType = Response.Type.INSERT;
                Common.Protobuf.LockCommand lockCommand = command.lockCommand;
                // Without a lock command the insert ignores locks. With one, it passes on that
                // command's lock id, version and access type.
                response.version = lockCommand == null
                    ? cache.Insert(add.key, value, expiration, null, null, null, null, null, flag, null, 0, LockAccessType.IGNORE_LOCK, null, null, NewContext(), null, add.typeName)
                    : cache.Insert(add.key, value, expiration, null, null, null, null, null, flag, lockCommand.lockId, lockCommand.version,
                        (LockAccessType)lockCommand.accessType, null, null, NewContext(), null, add.typeName);
            }
            else
            {
                response.version = cache.Add(add.key, value, expiration, null, null, null, null, null, flag, null, null, NewContext(), null, add.typeName, null);
            }
        }
    }
}

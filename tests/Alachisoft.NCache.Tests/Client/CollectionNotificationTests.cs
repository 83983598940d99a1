/*
 * Tests distributed data types made through a cache's DataTypeManager and the change notifications
 * they raise across clients. In the notification tests, a watcher client creates the data type and
 * registers a callback, and a second client fetches the same name and changes it. Each callback
 * records the event type in a list under a lock and releases a semaphore. The test thread waits on
 * that semaphore with a timeout, one wait per expected event, instead of sleeping. The last test
 * checks that reusing a taken name, or registering on a removed data type, fails with
 * OperationFailedException.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Alachisoft.NCache.Client;
using Alachisoft.NCache.Client.DataTypes.Collections;
using Alachisoft.NCache.Runtime.Events;
using Alachisoft.NCache.Runtime.Exceptions;
using Xunit;

namespace Alachisoft.NCache.Tests.Client
{
    /// <summary>Data types made through the data-type management handler, and their change notifications.</summary>
    [Collection("Client API")]
    public class CollectionNotificationTests
    {
        private readonly ClientServerFixture _fixture;

        public CollectionNotificationTests(ClientServerFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void ClientRegisteredForAListHearsAnotherClientsChangesUntilItUnregisters()
        {
            using (ICache watcher = _fixture.Open())
            using (ICache other = _fixture.Open())
            {
                IDistributedList<string> list = watcher.DataTypeManager.CreateList<string>("watched:list");
                List<EventType> heard = new List<EventType>();
                // The semaphore starts at zero, so each Wait blocks until one callback has
                // released it.
                SemaphoreSlim raised = new SemaphoreSlim(0);
                DataTypeDataNotificationCallback callback = (name, args) =>
                {
                    Assert.Equal("watched:list", name);
                    // The callback may run on a thread other than the test's, so the list is only
                    // touched under its lock.
                    lock (heard) heard.Add(args.EventType);
                    raised.Release();
                };
                // Combining the flags lets one registration cover both adds and removes.
                list.RegisterNotification(callback, EventType.ItemAdded | EventType.ItemRemoved, DataTypeEventDataFilter.None);
                // Registered again, the callback is still raised once per change.
                list.RegisterNotification(callback, EventType.ItemAdded | EventType.ItemRemoved, DataTypeEventDataFilter.None);

                IDistributedList<string> theirs = other.DataTypeManager.GetList<string>("watched:list");
                theirs.Add("a");
                Assert.True(raised.Wait(TimeSpan.FromSeconds(10)));
                theirs.Remove("a");
                Assert.True(raised.Wait(TimeSpan.FromSeconds(10)));
                // Exactly two entries in order: if the doubled registration raised the callback
                // twice per change, the list would hold four.
                lock (heard) Assert.Equal(new[] { EventType.ItemAdded, EventType.ItemRemoved }, heard);

                // One unregister call is enough even though the callback was registered twice, as
                // the false 500 ms wait after adding "b" shows.
                list.UnRegisterNotification(callback, EventType.ItemAdded | EventType.ItemRemoved);
                theirs.Add("b");
                Assert.False(raised.Wait(TimeSpan.FromMilliseconds(500)));
            }
        }

        [Fact]
        public void ReplacedValueOfADictionaryIsAnUpdateAndANewKeyAnAdd()
        {
            using (ICache watcher = _fixture.Open())
            using (ICache other = _fixture.Open())
            {
                IDistributedDictionary<string, string> dictionary = watcher.DataTypeManager.CreateDictionary<string, string>("watched:dict");
                List<EventType> heard = new List<EventType>();
                SemaphoreSlim raised = new SemaphoreSlim(0);
                dictionary.RegisterNotification((name, args) =>
                {
                    lock (heard) heard.Add(args.EventType);
                    raised.Release();
                }, EventType.ItemAdded | EventType.ItemUpdated, DataTypeEventDataFilter.None);

                IDistributedDictionary<string, string> theirs = other.DataTypeManager.GetDictionary<string, string>("watched:dict");
                // The first assignment to a new key is heard as ItemAdded, and the second
                // assignment to "a" replaces its value and is heard as ItemUpdated.
                theirs["a"] = "1";
                Assert.True(raised.Wait(TimeSpan.FromSeconds(10)));
                theirs["a"] = "11";
                Assert.True(raised.Wait(TimeSpan.FromSeconds(10)));
                lock (heard) Assert.Equal(new[] { EventType.ItemAdded, EventType.ItemUpdated }, heard);
            }
        }

        [Fact]
        public void TakenNameOrMissingDataTypeIsAnOperationFailure()
        {
            using (ICache cache = _fixture.Open())
            {
                cache.DataTypeManager.CreateList<string>("taken:list");
                // The name already holds a list, so creating a dictionary under it fails with a
                // message that names the key.
                OperationFailedException taken = Assert.Throws<OperationFailedException>(() => cache.DataTypeManager.CreateDictionary<string, string>("taken:list"));
                Assert.Contains("taken:list", taken.Message);

                IDistributedList<string> gone = cache.DataTypeManager.CreateList<string>("gone:list");
                // Removing the key through the plain cache API deletes the list. The local handle
                // still exists, but registering on it then fails with "does not exist".
                cache.Remove("gone:list");
                OperationFailedException missing = Assert.Throws<OperationFailedException>(() =>
                    gone.RegisterNotification((name, args) => { }, EventType.ItemAdded, DataTypeEventDataFilter.None));
                Assert.Contains("does not exist", missing.Message);
            }
        }
    }
}

/*
 * Pairs an event kind from a fixed set (dataset completed or interrupted, loader finished, node
 * joined or left, after a membership change, datasets added) with an untyped argument, and formats
 * both for logs.
 */
using System;

namespace Alachisoft.NCache.Caching.CacheLoader
{
    class LoaderEvent
    {
        private EventType _event;
        /// <summary>
        /// Untyped payload; what it holds depends on the event kind and is not checked here.
        /// </summary>
        private object _argument;

        internal enum EventType
        {
            TagCompleted,
            TagInterrupted,
            LoaderFinished,
            NodeJoined,
            NodeLeft,
            OnAfterMembershipChange,
            TagsAdded
        }

        public LoaderEvent.EventType Event
        {
            get { return _event; }
            set { _event = value; }
        }

        public object Argument
        {
            get { return _argument; }
            set { _argument = value; }
        }

        public override String ToString()
        {
            String eventstring = "LoaderEvent{ Event: ";

            // Each EventType member has a case; a member added without one prints no event name.
            switch (Event)
            {
                case LoaderEvent.EventType.TagCompleted:
                    eventstring += "TagCompleted";
                    break;

                case LoaderEvent.EventType.NodeJoined:
                    eventstring += "NodeJoined";
                    break;
                case LoaderEvent.EventType.NodeLeft:
                    eventstring += "NodeLeft";
                    break;

                case LoaderEvent.EventType.TagInterrupted:
                    eventstring += "TagInterrupted";
                    break;

                case LoaderEvent.EventType.LoaderFinished:
                    eventstring += "LoaderFinished";
                    break;
                case LoaderEvent.EventType.OnAfterMembershipChange:
                    eventstring += "OnAfterMembershipChange";
                    break;
                case LoaderEvent.EventType.TagsAdded:
                    eventstring += "TagsAdded";
                    break;

            }

            // A null argument prints as empty.
            eventstring += " argument: " + (Argument?.ToString()) + " }";

            return eventstring;
        }
    }
}

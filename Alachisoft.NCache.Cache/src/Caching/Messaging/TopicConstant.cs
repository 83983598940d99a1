using System.Collections.Generic;

namespace Alachisoft.NCache.Caching.Messaging
{
    public static class TopicConstant
    {
        /// <summary>
        /// Metadata key of a published message; its value is this tag followed by the topic name.
        /// </summary>
        public const string TopicTag = "CHA$#+%*$>";

        /// <summary>Metadata key that picks the DeliveryOption, written as its number.</summary>
        public const string DeliveryOption = "DeliveryOption";

        public const string ItemLevelEventsTopic = "$ItemLevelEvents$";
        public const string CollectionEventsTopic = "$CollectionEvents$";

        /// <summary>Topics the cache itself publishes its events on.</summary>
        public static readonly ICollection<string> AllEventTopics = new HashSet<string> { ItemLevelEventsTopic, CollectionEventsTopic };
    }

    public enum DeliveryOption : byte
    {
        /// <summary>Every matching subscription gets the message.</summary>
        All = 0,
        /// <summary>Only one matching subscription gets it.</summary>
        Any
    }
}

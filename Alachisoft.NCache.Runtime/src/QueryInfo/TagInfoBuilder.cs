/*
 * Holds a list of plain string tags for a QueryInfoContainer and writes it to or reads it from a
 * span. The wire form is a 4-byte count followed by each tag as a length-prefixed string. Size is
 * built up through IncrementByteCount, using the parent's shared byte-count cache.
 */
using System;
using System.Collections;
using System.IO;

namespace Alachisoft.NCache.Runtime.BinaryProtocol.QueryInfo
{
    public class TagInfoBuilder
    {
        private ArrayList tagList;
        private QueryInfoContainer parent;

        public int Size => byteCounts;

        /// <summary>
        /// Starts at 4 for the count. Each tag adds 4 plus its bytes, so tags of 1 and 2 bytes give
        /// 4 + 5 + 6 = 15.
        /// </summary>
        private int byteCounts =
            4 /*TagInfoCount*/;

        /// <summary>
        /// Reads the "tags-list" entry, offers the "type" entry to the parent as the type name, and
        /// sizes every tag. Items that are not strings fail the foreach cast.
        /// </summary>
        public TagInfoBuilder(Hashtable tagInfo, QueryInfoContainer parent)
        {
            this.parent = parent;
            tagList = (ArrayList) tagInfo["tags-list"];
            this.parent.TrySetTypeName((string) tagInfo["type"]);
            foreach (string item in tagList)
            {
                IncrementByteCount(item);
            }
        }

        public TagInfoBuilder(QueryInfoContainer parent)
        {
            this.parent = parent;
        }

        public TagInfoBuilder(ref Span<byte> buffer, QueryInfoContainer parent)
        {
            this.parent = parent;
            Deserialize(ref buffer);
        }

        public void IncrementByteCount(string tagName)
        {
            byteCounts +=
                4 /*StringLength*/
                + parent.GetByteCount(tagName);
        }

        /// <summary>
        /// Only stores the list. Each tag must also be passed to IncrementByteCount for Size to
        /// match what Serialize writes.
        /// </summary>
        public void AddTagList(ArrayList tagsList)
        {
            tagList = tagsList;
        }

        public void Serialize(ref Span<byte> buffer)
        {
            // A null list is written as a count of 0.
            int tagsCount = tagList?.Count ?? 0;
            BinaryProtocolUtils.Write(ref buffer, tagsCount);
            string tag = null;
            for (int i = 0; i < tagsCount; i++)
            {
                tag = (string) tagList[i];
                BinaryProtocolUtils.WriteString(ref buffer, tag, parent.GetByteCount(tag));
            }
        }

        public void Deserialize(ref Span<byte> buffer)
        {
            int tagInfoCount;
            BinaryProtocolUtils.ReadInt(ref buffer, out tagInfoCount);
            // Negative counts and counts larger than the remaining bytes are rejected. A count of
            // zero leaves tagList null.
            if (tagInfoCount < 0 || tagInfoCount > buffer.Length)
                throw new InvalidDataException($"Tag count '{tagInfoCount}' is out of range.");
            if (tagInfoCount == 0)
                return;
            tagList = new(tagInfoCount);
            string tag = null;
            for (int i = 0; i < tagInfoCount; i++)
            {
                BinaryProtocolUtils.ReadString(ref buffer, out tag);
                tagList.Add(tag);
            }
        }

        internal Hashtable ToHashtable()
        {
            return new()
            {
                ["type"] = parent.TypeName,
                ["tags-list"] = tagList
            };
        }
    }
}

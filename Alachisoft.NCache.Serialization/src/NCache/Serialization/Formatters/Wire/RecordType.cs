/*
 * Gives the one-byte codes that tag each record of a binary record stream. The values run from 0
 * to 17, then 21 and 22.
 */
namespace Alachisoft.NCache.Serialization.Formatters.Wire
{
    /// <summary>Record type codes of a binary record stream (RecordTypeEnumeration).</summary>
    internal enum RecordType : byte
    {
        SerializedStreamHeader = 0,
        ClassWithId = 1,
        SystemClassWithMembers = 2,
        ClassWithMembers = 3,
        SystemClassWithMembersAndTypes = 4,
        ClassWithMembersAndTypes = 5,
        BinaryObjectString = 6,
        BinaryArray = 7,
        MemberPrimitiveTyped = 8,
        MemberReference = 9,
        ObjectNull = 10,
        MessageEnd = 11,
        BinaryLibrary = 12,
        ObjectNullMultiple256 = 13,
        ObjectNullMultiple = 14,
        ArraySinglePrimitive = 15,
        ArraySingleObject = 16,
        ArraySingleString = 17,
        /// <summary>
        /// No member has a code of 18, 19 or 20, so the two codes after ArraySingleString do not
        /// follow on from it.
        /// </summary>
        MethodCall = 21,
        MethodReturn = 22,
    }
}

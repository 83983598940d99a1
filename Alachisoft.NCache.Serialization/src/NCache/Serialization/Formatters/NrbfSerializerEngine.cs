/*
 * Turns an object graph into a binary record stream laid out in the .NET Remoting Binary Format
 * (MS-NRBF), writing through an NrbfWriter. Serialize writes the stream header and hands the root
 * to WriteObject. WriteObject sends each value to the null, Type, primitive, string, reference,
 * array or class writer, recursing through members and elements. After the root's records come the
 * arrays that class fields deferred, then MessageEnd. Object and library IDs come from one
 * counter, and a reference-keyed map turns a repeated object into a MemberReference record, which
 * also ends cycles. Library records are written on demand, just before the first record that needs
 * their ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Alachisoft.NCache.Serialization.Formatters.Wire;

namespace Alachisoft.NCache.Serialization.Formatters
{
    /// <summary>
    /// Holds the state for one graph, all filled as records are written: the ID maps, the shared
    /// counter and the deferred-array queue.
    /// </summary>
    internal sealed class NrbfSerializerEngine
    {
        // ----------------------------------------------------------------
        // Fields
        // ----------------------------------------------------------------

        private readonly NrbfWriter _writer;
        /// <summary>
        /// Asked about each class object before ISerializable or field reflection are tried; a
        /// surrogate it returns takes precedence over both.
        /// </summary>
        private readonly ISurrogateSelector? _surrogates;
        private readonly SerializationBinder? _binder;
        /// <summary>
        /// Passed to GetSurrogate and to every GetObjectData call.
        /// </summary>
        private readonly StreamingContext _context;

        // Maps object → ObjectId (reference identity)
        private readonly Dictionary<object, int> _objectIds =
            new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// IDs come from one counter shared by strings, Type objects, arrays, class instances and
        /// libraries, so the root object always gets ID 1, which matches the RootId written in the header.
        /// </summary>
        private int _nextId = 1;

        // Maps assembly-qualified string → LibraryId
        private readonly Dictionary<string, int> _libraryIds =
            new Dictionary<string, int>(StringComparer.Ordinal);

        // Arrays held in a class's fields: the class refers to each, and each is written after the root's record.
        private readonly Queue<Array> _laterArrays = new Queue<Array>();

        // ----------------------------------------------------------------
        // Construction
        // ----------------------------------------------------------------

        internal NrbfSerializerEngine(
            NrbfWriter writer,
            ISurrogateSelector? surrogates,
            SerializationBinder? binder,
            StreamingContext context)
        {
            // Only stores its collaborators; no record is written until Serialize runs.
            _writer = writer;
            _surrogates = surrogates;
            _binder = binder;
            _context = context;
        }

        // ----------------------------------------------------------------
        // Top-level serialization
        // ----------------------------------------------------------------

        internal void Serialize(object graph)
        {
            // The header's RootId of 1 holds because no ID is assigned before WriteObject handles
            // the root.
            WriteStreamHeader();
            WriteObject(graph, isRoot: true);
            // The count is checked on each pass because writing a deferred array can enqueue more:
            // a class instance inside an object[] writes its own fields and defers their arrays.
            // Example: a root whose only field is an int[] writes class record 1 and library 2,
            // then a MemberReference to 3, and here the ArraySinglePrimitive record with ID 3.
            while (_laterArrays.Count > 0)
                WriteArray(_laterArrays.Dequeue());
            // Comes only after the queue is empty, so every deferred array lies between the root's
            // records and the end marker.
            _writer.WriteRecordType(RecordType.MessageEnd);
        }

        // ----------------------------------------------------------------
        // Stream header  (MS-NRBFE 2.6.1)
        // ----------------------------------------------------------------

        private void WriteStreamHeader()
        {
            _writer.WriteRecordType(RecordType.SerializedStreamHeader);
            _writer.WriteInt32(1); // RootId
            _writer.WriteInt32(1); // HeaderId
            _writer.WriteInt32(1); // MajorVersion
            _writer.WriteInt32(0); // MinorVersion
        }

        // ----------------------------------------------------------------
        // Core object writer
        // ----------------------------------------------------------------

        private void WriteObject(object? obj, bool isRoot = false)
        {
            // A null root or element becomes a bare ObjectNull record with no ID.
            if (obj == null)
            {
                _writer.WriteRecordType(RecordType.ObjectNull);
                return;
            }

            var type = obj.GetType();

            // --- Special case: Type objects ---
            // Written as a BinaryObjectString with a sentinel prefix.
            if (obj is Type typeObj)
            {
                // This branch runs before the seen-object lookup, so the same Type met twice gets
                // two IDs and two records; the record has a string's layout, marked by its leading
                // prefix.
                int typeId = AssignId(obj);
                _writer.WriteRecordType(RecordType.BinaryObjectString);
                _writer.WriteInt32(typeId);
                // Sentinel: \x01RuntimeType:<assembly-qualified-name>
                _writer.WriteLengthPrefixedString(
                    "\x01RuntimeType:" +
                    (typeObj.AssemblyQualifiedName ?? typeObj.FullName ?? typeObj.Name));
                return;
            }

            // --- Primitive types ---
            if (TypeHelpers.IsPrimitive(type) && type != typeof(string))
            {
                // Boxed primitives other than string get no ID and can't be referenced, so they
                // are written whole each time. Their type code goes ahead of the value so a reader
                // can decode them in an untyped slot.
                TypeHelpers.TryGetPrimitiveType(type, out PrimitiveType pt);
                _writer.WriteRecordType(RecordType.MemberPrimitiveTyped);
                _writer.WritePrimitiveType(pt);
                _writer.WritePrimitiveValue(pt, obj);
                return;
            }

            if (type == typeof(string))
            {
                // Strings are matched by reference, not by content. A second sight of one instance
                // becomes a MemberReference, while two distinct instances holding the same text
                // get two records and two IDs.
                if (_objectIds.TryGetValue(obj, out int existingStrId))
                {
                    WriteReference(existingStrId);
                    return;
                }

                int strId = AssignId(obj);
                _writer.WriteRecordType(RecordType.BinaryObjectString);
                _writer.WriteInt32(strId);
                _writer.WriteLengthPrefixedString((string)obj);
                return;
            }

            // --- Already seen object → emit reference ---
            if (_objectIds.TryGetValue(obj, out int existingId))
            {
                // Arrays and class instances that already have an ID are written as a reference,
                // including an array a class deferred. This is also what stops a cycle back to an
                // object still being written.
                WriteReference(existingId);
                return;
            }

            // --- Array ---
            if (type.IsArray)
            {
                // Arrays reaching here are written inline; only class members defer them.
                WriteArray((Array)obj);
                return;
            }

            // --- Class / System class ---
            WriteClassObject(obj, type, isRoot);
        }

        /// <summary>
        /// Points to the record with the given ID, which may come earlier in the stream or, for a
        /// deferred array, later.
        /// </summary>
        private void WriteReference(int objectId)
        {
            _writer.WriteRecordType(RecordType.MemberReference);
            _writer.WriteInt32(objectId);
        }

        // ----------------------------------------------------------------
        // Class / System class
        // ----------------------------------------------------------------

        private void WriteClassObject(object obj, Type type, bool isRoot)
        {
            // The ID is taken before any member is visited, so a member pointing back to this
            // object becomes a reference instead of recursing. It also gives the object a lower ID
            // than its own library.
            int objectId = AssignId(obj);

            // Gather serializable members and their binary encoding
            string[] memberNames;
            BinaryType[] binaryTypes;
            object[] typeInfos;   // extra info per member (PrimitiveType | Type | string)
            object[] values;

            // Check for ISerializationSurrogate
            ISerializationSurrogate? surrogate = null;
            // The selector is consulted only here, so it is asked only about class objects, never
            // about primitives, strings or arrays.
            if (_surrogates != null)
            {
                surrogate = _surrogates.GetSurrogate(type, _context, out _);
            }

            if (surrogate != null)
            {
                var si = new SerializationInfo(
                    type,
                    new FormatterConverter());
                surrogate.GetObjectData(obj, si, _context);
                type = si.ObjectType;   // the type SetType names, if it was called
                ExtractFromSerializationInfo(si, out memberNames, out binaryTypes,
                    out typeInfos, out values);
            }
            else if (obj is ISerializable spObj)
            {
                // For ISerializable, the members are whatever GetObjectData added, in the order
                // added, not the type's fields.
                var si = new SerializationInfo(
                    type,
                    new FormatterConverter());
                spObj.GetObjectData(si, _context);
                // If SetType names another type, that type's name and library are the ones
                // written.
                type = si.ObjectType;
                ExtractFromSerializationInfo(si, out memberNames, out binaryTypes,
                    out typeInfos, out values);
            }
            else
            {
                // Field serialization
                var fields = TypeHelpers.GetSerializableMembers(type)
                    .Cast<System.Reflection.FieldInfo>().ToArray();

                // Names, values, binary types and type infos stay in matching index order. Each
                // encoding comes from the field's declared type, not from the runtime type of its
                // value.
                memberNames = fields.Select(f => f.Name).ToArray();
                values = fields.Select(f => f.GetValue(obj)).ToArray();

                binaryTypes = new BinaryType[values.Length];
                typeInfos = new object[values.Length];

                for (int i = 0; i < values.Length; i++)
                {
                    var ft = fields[i].FieldType;
                    // Any field whose declared type maps to something other than Primitive is
                    // later written by WriteMemberValue as a full record. For example, an int held
                    // in a field typed object becomes MemberPrimitiveTyped.
                    binaryTypes[i] = TypeHelpers.GetBinaryType(ft, out var ti);
                    typeInfos[i] = ti;
                }
            }

            // Library of the class itself
            bool isSystemClass = TypeHelpers.IsSystemType(type);
            // A system class carries no library ID in its record, so the 0 here is never written.
            int libId = isSystemClass ? 0 : EnsureLibrary(type);

            // Pre-declare ALL class library IDs referenced in typeInfos BEFORE
            // writing the ClassWithMembersAndTypes record header.
            PredeclareClassTypeInfoLibraries(binaryTypes, typeInfos);

            // Write object header
            if (isSystemClass)
                _writer.WriteRecordType(RecordType.SystemClassWithMembersAndTypes);
            else
                _writer.WriteRecordType(RecordType.ClassWithMembersAndTypes);

            // Record layout: ID, type name, member count, names, one BinaryType per member, each
            // member's extra type info, then the library ID for non-system classes; the member
            // values follow.
            _writer.WriteInt32(objectId);
            _writer.WriteLengthPrefixedString(TypeHelpers.GetTypeName(type));
            _writer.WriteInt32(memberNames.Length);

            foreach (var name in memberNames)
                _writer.WriteLengthPrefixedString(name);

            foreach (var bt in binaryTypes)
                _writer.WriteBinaryType(bt);

            WriteBinaryTypeInfos(binaryTypes, typeInfos);

            if (!isSystemClass)
                _writer.WriteInt32(libId);

            // Write member values. The format has no array inline in a class: a field's array is referred to and
            // written later (an ISerializable's too, its fixups filling its SerializationInfo; not a struct's or a
            // surrogate's members, which this reader fills at once).
            bool arraysLater = surrogate == null && !type.IsValueType;
            // Each deferred array gets its ID now so the reference can be written, and WriteArray
            // later reuses that ID. An array already seen anywhere goes through WriteMemberValue
            // and becomes a plain reference.
            for (int i = 0; i < values.Length; i++)
                if (arraysLater && values[i] is Array array && !_objectIds.ContainsKey(array))
                {
                    WriteReference(AssignId(array));
                    _laterArrays.Enqueue(array);
                }
                else
                    WriteMemberValue(binaryTypes[i], typeInfos[i], values[i]);
        }

        /// <summary>
        /// Walks the per-member BinaryType/typeInfo pairs and calls EnsureLibrary
        /// for every user-defined class type encountered.  This guarantees that
        /// all BinaryLibrary records are written BEFORE the ClassWithMembersAndTypes
        /// record that references them.
        /// </summary>
        private void PredeclareClassTypeInfoLibraries(BinaryType[] bts, object[] typeInfos)
        {
            for (int i = 0; i < bts.Length; i++)
            {
                // Only Class entries name a library; every other BinaryType is skipped.
                if (bts[i] == BinaryType.Class && typeInfos[i] is Type nt)
                    EnsureLibrary(nt);   // writes & registers the library record here
            }
        }

        /// <summary>
        /// Writes the extra info that follows the BinaryType list, one entry per member in the same
        /// order. The switch writes nothing for a BinaryType it doesn't list.
        /// </summary>
        private void WriteBinaryTypeInfos(BinaryType[] bts, object[] typeInfos)
        {
            for (int i = 0; i < bts.Length; i++)
            {
                switch (bts[i])
                {
                    case BinaryType.Primitive:
                    case BinaryType.PrimitiveArray:
                        _writer.WritePrimitiveType((PrimitiveType)typeInfos[i]);
                        break;

                    case BinaryType.SystemClass:
                        _writer.WriteLengthPrefixedString((string)typeInfos[i]);
                        break;

                    case BinaryType.Class:
                        {
                            var t = (Type)typeInfos[i];
                            _writer.WriteLengthPrefixedString(TypeHelpers.GetTypeName(t));
                            // Returns the cached ID, because PredeclareClassTypeInfoLibraries
                            // already wrote the library record. Without that step, the library
                            // record would land in the middle of this class record.
                            _writer.WriteInt32(EnsureLibrary(t));
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// A Primitive member is written as a bare value with no record header, since the type info
        /// already gives its type. Every other kind goes through WriteObject and so becomes a full
        /// record, a reference or ObjectNull.
        /// </summary>
        private void WriteMemberValue(BinaryType bt, object typeInfo, object? value)
        {
            if (value == null)
            {
                _writer.WriteRecordType(RecordType.ObjectNull);
                return;
            }

            switch (bt)
            {
                case
                BinaryType.Primitive:
                    _writer.WritePrimitiveValue((PrimitiveType)typeInfo, value);
                    break;

                default:
                    WriteObject(value);
                    break;
            }
        }

        // ----------------------------------------------------------------
        // Array writers
        // ----------------------------------------------------------------

        private void WriteArray(Array arr)
        {
            // A deferred array already has the ID its class wrote in a MemberReference, so that ID
            // is looked up; an array met first here gets a new one.
            int arrId = _objectIds.TryGetValue(arr, out int laterId) ? laterId : AssignId(arr);
            Type elemType = arr.GetType().GetElementType()!;
            int rank = arr.Rank;

            // Fast path: single-dim zero-based primitive array
            if (rank == 1
                && arr.GetLowerBound(0) == 0
                && TypeHelpers.TryGetPrimitiveType(elemType, out var pt)
                && pt != PrimitiveType.String)
            {
                // Reached only by a one-dimensional, zero-based array whose element type maps to a
                // primitive other than String. Each element is then a raw value with no record
                // header.
                _writer.WriteRecordType(RecordType.ArraySinglePrimitive);
                _writer.WriteInt32(arrId);
                _writer.WriteInt32(arr.Length);
                _writer.WritePrimitiveType(pt);
                foreach (var elem in arr)
                    _writer.WritePrimitiveValue(pt, elem);
                return;
            }

            // Fast path: single-dim zero-based string array
            if (rank == 1 && arr.GetLowerBound(0) == 0 && elemType == typeof(string))
            {
                // Each element goes through WriteObject, so a null becomes ObjectNull and a string
                // instance already written becomes a reference.
                _writer.WriteRecordType(RecordType.ArraySingleString);
                _writer.WriteInt32(arrId);
                _writer.WriteInt32(arr.Length);
                foreach (var elem in arr)
                    WriteObject(elem);
                return;
            }

            // Fast path: single-dim zero-based object[]
            if (rank == 1 && arr.GetLowerBound(0) == 0 && elemType == typeof(object))
            {
                // Elements may be of any runtime type, and each becomes a full record: a boxed int
                // becomes MemberPrimitiveTyped and a nested array is written inline.
                _writer.WriteRecordType(RecordType.ArraySingleObject);
                _writer.WriteInt32(arrId);
                _writer.WriteInt32(arr.Length);
                foreach (var elem in arr)
                    WriteObject(elem);
                return;
            }

            // General inline BinaryArray
            if (TypeHelpers.GetBinaryType(elemType, out var libInfo) == BinaryType.Class) EnsureLibrary((Type)libInfo);
            _writer.WriteRecordType(RecordType.BinaryArray);
            _writer.WriteInt32(arrId);

            bool hasOffset = Enumerable.Range(0, rank).Any(d => arr.GetLowerBound(d) != 0);
            // Example: an int[,] with zero bounds gives Rectangular, and a one-dimensional array
            // with lower bound 5 gives SingleOffset. Each dimension's length is written, then the
            // lower bounds only when some bound is nonzero.
            var arrayType = rank == 1
                ? hasOffset ? BinaryArrayType.SingleOffset : BinaryArrayType.Single
                : hasOffset ? BinaryArrayType.RectangularOffset : BinaryArrayType.Rectangular;

            _writer.WriteByte((byte)arrayType);
            _writer.WriteInt32(rank);
            for (int d = 0; d < rank; d++)
                _writer.WriteInt32(arr.GetLength(d));
            if (hasOffset)
                for (int d = 0; d < rank; d++)
                    _writer.WriteInt32(arr.GetLowerBound(d));

            TypeHelpers.GetBinaryType(elemType, out var elemInfo);
            BinaryType elemBT = TypeHelpers.GetBinaryType(elemType, out var elemTypeInfo);
            // The element encoding is written once for the whole array and applied to every
            // element below.
            _writer.WriteBinaryType(elemBT);
            WriteSingleBinaryTypeInfo(elemBT, elemInfo);

            // foreach over a multi-dimensional array changes the last index fastest, so the values
            // go out in row-major order.
            foreach (var elem in arr)
                WriteMemberValue(elemBT, elemInfo, elem);
        }

        /// <summary>
        /// Encodes the extra info for an array's element type the same way WriteBinaryTypeInfos
        /// does for one member. Its EnsureLibrary call finds the ID already cached by the call made
        /// before the BinaryArray record.
        /// </summary>
        private void WriteSingleBinaryTypeInfo(BinaryType bt, object typeInfo)
        {
            switch (bt)
            {
                case BinaryType.Primitive:
                case BinaryType.PrimitiveArray:
                    _writer.WritePrimitiveType((PrimitiveType)typeInfo);
                    break;
                case BinaryType.SystemClass:
                    _writer.WriteLengthPrefixedString((string)typeInfo);
                    break;
                case BinaryType.Class:
                    {
                        var t = (Type)typeInfo;
                        _writer.WriteLengthPrefixedString(TypeHelpers.GetTypeName(t));
                        _writer.WriteInt32(EnsureLibrary(t));
                        break;
                    }
            }
        }

        // ----------------------------------------------------------------
        // Library management
        // ----------------------------------------------------------------

        private int EnsureLibrary(Type type)
        {
            // Libraries are keyed by the assembly name string under ordinal comparison, so types
            // are grouped by exactly that text.
            string assemblyStr = TypeHelpers.GetAssemblyName(type);
            if (_libraryIds.TryGetValue(assemblyStr, out int id))
                return id;

            // The library record is written the first time an assembly name is seen. For example,
            // two types from one assembly share one ID, and a second assembly gets the next free ID.
            int libId = _nextId++;
            _libraryIds[assemblyStr] = libId;
            _writer.WriteRecordType(RecordType.BinaryLibrary);
            _writer.WriteInt32(libId);
            _writer.WriteLengthPrefixedString(assemblyStr);
            return libId;
        }

        // ----------------------------------------------------------------
        // SerializationInfo → member arrays
        // ----------------------------------------------------------------

        private static void ExtractFromSerializationInfo(
            SerializationInfo si,
            out string[] memberNames,
            out BinaryType[] binaryTypes,
            out object[] typeInfos,
            out object[] values)
        {
            // Builds the same parallel arrays as the field path does, in the order the
            // SerializationInfo's entries enumerate.
            var names = new List<string>();
            var bts = new List<BinaryType>();
            var infos = new List<object>();
            var vals = new List<object?>();

            var e = si.GetEnumerator();
            while (e.MoveNext())
            {
                var entry = e.Current;
                names.Add(entry.Name!);
                vals.Add(entry.Value);
                // The entry's recorded type is used first, then the value's runtime type; a null
                // value with no recorded type falls back to object.
                var entryType = entry.ObjectType ?? entry.Value?.GetType() ?? typeof(object);
                BinaryType bt = TypeHelpers.GetBinaryType(entryType, out object ti);
                bts.Add(bt);
                infos.Add(ti);
            }

            memberNames = names.ToArray();
            binaryTypes = bts.ToArray();
            typeInfos = infos.ToArray();
            values = vals.ToArray();
        }

        /// <summary>
        /// Draws from the same counter as EnsureLibrary, so an object ID never equals a library ID.
        /// A second call for the same object would map it to a new ID, which is why WriteArray
        /// looks an array up before assigning.
        /// </summary>
        private int AssignId(object obj)
        {
            int id = _nextId++;
            _objectIds[obj] = id;
            return id;
        }
    }
}

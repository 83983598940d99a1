/*
 * Decodes a binary-formatter record stream, read through NrbfReader, into a graph of arbitrary CLR
 * objects. Deserialize checks the stream header and then loops over the top-level records, handing
 * each one to a record reader. Class records become a ClassTemplate, and ReadClassBody resolves
 * the type and reads each member. It either sets fields on an uninitialized instance or fills a
 * SerializationInfo for a surrogate or a serialization constructor. Every reader shares the
 * _objects registry keyed by ObjectId. A reference to an id not yet registered becomes a
 * ForwardReference plus a queued Fixup, and all fixups run after parsing, before the
 * IDeserializationCallback calls. An inline SerializedStreamHeader starts a child engine that
 * shares the reader, registry and fixup list and reads records up to its MessageEnd.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Alachisoft.NCache.Serialization.Formatters;

namespace Alachisoft.NCache.Serialization.Formatters.Wire;

/// <summary>
/// Core NRBF decode engine. Produces ARBITRARY CLR object graphs — no Alachisoft.* types required.
/// </summary>
internal sealed class NrbfDeserializerEngine
{
    /// <summary>
    /// Reader and resolution settings. A nested engine receives these same instances, so it goes on
    /// reading from the exact stream position where its parent stopped.
    /// </summary>
    private readonly NrbfReader _reader;
    private readonly ISurrogateSelector _surrogates;
    private readonly SerializationBinder? _binder;
    private readonly StreamingContext _context;

    #region logging

    // Logging is gated by the AllowSerializationLogging appSetting (default false).
    private const string LogFile = @"C:\nrbf_debug.txt";
    /// <summary>
    /// Prefix that marks a string value holding an assembly-qualified type name. DecodeStringValue
    /// turns such strings back into Type objects.
    /// </summary>
    private const string RuntimeTypeSentinel = "\x01RuntimeType:";

    /// <summary>
    /// Static, and rewritten by every constructor from the appSetting. The engine created most
    /// recently therefore decides whether any engine in the process writes log lines.
    /// </summary>
    private static bool _allowSerializationLogging;

    // Diagnostic log: always appends a line to LogFile when AllowSerializationLogging=true.
    private static void Log(string msg)
    {
        if (_allowSerializationLogging)
        {
            // Any failure to write the log line is swallowed, so diagnostics can never interrupt
            // deserialization.
            try { System.IO.File.AppendAllText(LogFile, $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n"); }
            catch { }
        }
    }

    #endregion

    // Registry of objects already fully deserialized (keyed by NRBF ObjectId)
    private readonly Dictionary<int, object?> _objects = new();

    // Forward-reference fixups: (owner SerializationInfo, member name, target ObjectId)
    private readonly List<Fixup> _fixups = new();

    // Library (assembly name) table from BinaryLibrary records
    private readonly Dictionary<int, string> _libraries = new();

    // Class-template table: ObjectId of *metadata* class → member metadata (for ClassWithId refs)
    private readonly Dictionary<int, ClassTemplate> _classTemplates = new();

    // Next ObjectId handed out for member-only primitive inline records
    private int _nextId = 1;

    // Diagnostic trace history for nested-header/object parsing failures
    private readonly Queue<string> _recentEvents = new();
    /// <summary>
    /// Describes the member that ReadClassBody is reading at the moment. It appears only in the
    /// diagnostics built by ThrowUnexpectedInlineRecordType.
    /// </summary>
    private string _lastInlineContext = "(none)";

    // ──────────────────────────────────────────────────────────────────────
    // Entry point
    // ──────────────────────────────────────────────────────────────────────

    internal NrbfDeserializerEngine(NrbfReader reader, ISurrogateSelector? surrogates,
        SerializationBinder? binder, StreamingContext context)
    {
        _reader = reader;
        _surrogates = surrogates;
        _binder = binder;
        _context = context;
        // A missing or non-boolean setting makes TryParse yield false, which leaves logging off.
        bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["AllowSerializationLogging"], out bool _log);
    _allowSerializationLogging = _log;
    }

    /// <summary>
    /// Constructor used for a nested <c>SerializedStreamHeader</c>.
    /// Inherits the parent's <paramref name="sharedObjects"/> registry so that
    /// MemberReference records inside the baked-payload can resolve ObjectIds
    /// that were assigned by the outer engine before the header was encountered,
    /// and the parent's <paramref name="sharedFixups"/>, which the outer engine applies at its end.
    /// </summary>
    private NrbfDeserializerEngine(NrbfReader reader, ISurrogateSelector? surrogates,
        SerializationBinder? binder, StreamingContext context,
        Dictionary<int, object?> sharedObjects, List<Fixup> sharedFixups)
    {
        _reader = reader;
        _surrogates = surrogates;
        _binder = binder;
        _context = context;
        // The registry and fixup list are shared by reference. Objects a nested body registers are
        // visible to the outer engine, and ids assigned on either side resolve on both. Fixups
        // queued by the nested engine run only in the outer ApplyFixups, because DeserializeBody
        // never applies them itself.
        _objects = sharedObjects;   // re-use parent's registry
        _fixups = sharedFixups;
        bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["AllowSerializationLogging"], out bool _log);
        _allowSerializationLogging = _log;
    }

    /// <summary>
    /// Writes to the log and also keeps a rolling history of recent messages. That history is
    /// dumped when an unexpected record type is met.
    /// </summary>
    private void Trace(string msg)
    {
        Log(msg);
        _recentEvents.Enqueue(msg);
        // Only the newest 32 messages are kept; older ones are dropped first.
        while (_recentEvents.Count > 32)
            _recentEvents.Dequeue();
    }

    /// <summary>
    /// Reads records until MessageEnd or end of stream. The root is the object produced by the
    /// first top-level record that yields an id. For example, header, BinaryLibrary,
    /// ClassWithMembersAndTypes id 1, ArraySingleObject id 2 gives rootId 1. Fixups and callbacks
    /// run before the root is looked up in the registry.
    /// </summary>
    internal object? Deserialize()
    {
        Log($"Deserialize() START — assembly: {typeof(NrbfDeserializerEngine).Assembly.Location}");
        ReadStreamHeader();

        // -1 means no object-producing record has been seen yet.
        int rootId = -1;

        while (true)
        {
            RecordType rt;
            // Running out of input ends parsing the same way MessageEnd does, so a stream without
            // MessageEnd still yields whatever was decoded.
            try { rt = _reader.ReadRecordType(); }
            catch (EndOfStreamException)
            {
                Log("Deserialize() EndOfStreamException reading RecordType — goto done");
                break;
            }

            Log($"Deserialize() top-level rt={rt} ({(int)(byte)rt})");

            try
            {
                switch (rt)
                {
                    case RecordType.MessageEnd:
                        // goto leaves both the switch and the loop; a plain break would only leave
                        // the switch.
                        goto done;

                    case RecordType.SerializedStreamHeader:
                        // Consume and ignore — should not appear twice
                        _reader.ReadInt32(); _reader.ReadInt32(); _reader.ReadInt32(); _reader.ReadInt32();
                        break;

                    case RecordType.BinaryLibrary:
                        ReadBinaryLibrary();
                        break;

                    case RecordType.SystemClassWithMembersAndTypes:
                    case RecordType.ClassWithMembersAndTypes:
                    {
                        bool isSystem = (rt == RecordType.SystemClassWithMembersAndTypes);
                        // ReadClassBody has normally registered the object already. Storing it
                        // again here keeps the final instance under its id.
                        var obj = ReadClassWithMembersAndTypes(isSystem, out int objId, out _);
                        if (rootId < 0) rootId = objId;
                        if (obj != null) _objects[objId] = obj;
                        break;
                    }

                    case RecordType.ClassWithId:
                    {
                        var obj = ReadClassWithId(out int objId);
                        if (rootId < 0) rootId = objId;
                        if (obj != null) _objects[objId] = obj;
                        break;
                    }

                    case RecordType.SystemClassWithMembers:
                    case RecordType.ClassWithMembers:
                    {
                        var obj = ReadClassWithMembersNoTypes(rt == RecordType.SystemClassWithMembers, out int objId);
                        if (rootId < 0) rootId = objId;
                        if (obj != null) _objects[objId] = obj;
                        break;
                    }

                    case RecordType.BinaryObjectString:
                    {
                        int strId = _reader.ReadInt32();
                        string str = _reader.ReadLengthPrefixedString();
                        // DecodeStringValue registers the string (or decoded Type) under strId
                        // itself, so the return value is not needed.
                        var _ = DecodeStringValue(strId, str);
                        if (rootId < 0) rootId = strId;
                        break;
                    }

                    case RecordType.BinaryArray:
                    {
                        var arr = ReadBinaryArray(out int arrId);
                        // The array readers register early to allow cycles. This assignment
                        // confirms the final entry under the id.
                        _objects[arrId] = arr;
                        if (rootId < 0) rootId = arrId;
                        break;
                    }

                    case RecordType.ArraySinglePrimitive:
                    {
                        // ReadArraySinglePrimitive does not register its array itself, so this
                        // line is what makes it reachable by id.
                        var arr = ReadArraySinglePrimitive(out int arrId);
                        _objects[arrId] = arr;
                        if (rootId < 0) rootId = arrId;
                        break;
                    }

                    case RecordType.ArraySingleObject:
                    {
                        var arr = ReadArraySingleObject(out int arrId);
                        _objects[arrId] = arr;
                        if (rootId < 0) rootId = arrId;
                        break;
                    }

                    case RecordType.ArraySingleString:
                    {
                        var arr = ReadArraySingleString(out int arrId);
                        _objects[arrId] = arr;
                        if (rootId < 0) rootId = arrId;
                        break;
                    }

                    case RecordType.MemberPrimitiveTyped:
                    {
                        // Top-level member-only primitive (e.g. stream that is just boxed primitive)
                        var pt = _reader.ReadPrimitiveType();
                        var val = _reader.ReadPrimitiveValue(pt);
                        // A MemberPrimitiveTyped record has no ObjectId, so a synthetic id is
                        // taken from _nextId, which starts at 1.
                        int vid = _nextId++;
                        _objects[vid] = val;
                        if (rootId < 0) rootId = vid;
                        Log($"  MemberPrimitiveTyped root: pt={pt} val={val} id={vid}");
                        break;
                    }

                    case RecordType.MemberReference:
                    {
                        // Top-level reference — consume and ignore (root set elsewhere)
                        int refId = _reader.ReadInt32();
                        break;
                    }

                    // Top-level null records — occur when formatter writes a null root object.
                    // Must consume the payload correctly: MultiNull carries a 4-byte count.
                    case RecordType.ObjectNull:
                        break;
                    // The 256 variant carries a one-byte count instead of four bytes.
                    case RecordType.ObjectNullMultiple256:
                        _reader.ReadByte(); // count
                        break;
                    case RecordType.ObjectNullMultiple:
                        _reader.ReadInt32(); // count
                        break;

                    default:
                        Log($"Deserialize() UNEXPECTED top-level rt={rt} ({(int)(byte)rt})");
                        // Any other record at top level means the reader is no longer on a record
                        // boundary, so decoding stops with an exception.
                        throw new SerializationException(
                            $"Unexpected top-level record type: {rt} ({(int)(byte)rt}). " +
                            "This may indicate stream misalignment.");
                }
            }
            catch (EndOfStreamException) { Log("Deserialize() EndOfStreamException inside switch — goto done"); break; }
        }

        done:
        Log($"Deserialize() done: rootId={rootId} _objects.Count={_objects.Count}");
        // Fixups run before the callbacks, so OnDeserialization sees forward references already
        // filled in.
        ApplyFixups();
        CallOnDeserialized();

        // The root id can be missing from the registry, for example when the first object record
        // produced null and so was never stored.
        if (rootId >= 0 && _objects.TryGetValue(rootId, out var root))
        {
            Log($"Deserialize() returning root type={root?.GetType().Name ?? "null"}");
            return root;
        }

        // No recognized root record — fall back to the object with the highest ObjectId
        object? lastValue=null;
        // Fallback: the value stored under the largest ObjectId wins. With keys 1, 3 and 7, the
        // object under 7 is returned.
        int lastKey=-1;
        foreach (var entry in _objects)
        {
            if (entry.Key > lastKey) { lastKey = entry.Key; lastValue = entry.Value; }
        }
        if (lastValue is not null)
        {
            Log($"Deserialize() rootId fallback: returning lastObj type={lastValue.GetType().Name} key={lastKey}");
            return lastValue;
        }

        // Stream was empty or contained only library/header records — return null
        Log("Deserialize() stream empty/no root — returning null");
        return null;
    }

    // ──────────────────────────────────────────────────────────────────────
    // Nested baked-payload body decoder
    // Reads records until MessageEnd, returns the top-level object.
    // Used for SerializedStreamHeaders inside MemberPrimitiveTyped/byte[]/object.
    // ──────────────────────────────────────────────────────────────────────

    internal object? DeserializeBody(out int rootId)
    {
        // Runs on a nested engine. rootId becomes the registry key of the first non-null value
        // read, found by comparing references.
        rootId = -1;
        Log("DeserializeBody() START");

        while (true)
        {
            RecordType rt;
            try { rt = _reader.ReadRecordType(); }
            catch (EndOfStreamException) { Log("DeserializeBody() EndOfStreamException reading rt — break"); break; }

            Trace($"DeserializeBody() rt={rt} ({(int)(byte)rt})");

            // This MessageEnd closes only the nested payload; the outer engine continues after it.
            if (rt == RecordType.MessageEnd)
                break;

            // A nested baked-payload may itself embed another SerializedStreamHeader + MessageEnd.
            // Consume that header and continue so the real value record that follows is read.
            if (rt == RecordType.SerializedStreamHeader)
            {
                try
                {
                    // The inner header's four fields are only logged; they do not affect decoding.
                    int rid = _reader.ReadInt32(), hid = _reader.ReadInt32(), maj = _reader.ReadInt32(), min = _reader.ReadInt32();
                    Log($"DeserializeBody() inner SerializedStreamHeader: {rid:X8} {hid:X8} {maj:X8} {min:X8} — consuming and continuing");
                }
                catch (EndOfStreamException) { break; }
                continue;
            }

            try
            {
                int nulls = 0;
                // The null-run count is ignored here, since null runs only matter inside arrays.
                var val = ReadInlineValueAfterRecordType(rt, ref nulls);
                Log($"DeserializeBody() val={val?.GetType().Name ?? "null"}");
                // Only registered values can be found by this scan. A boxed primitive from
                // MemberPrimitiveTyped is never stored in the registry, so it leaves rootId at -1.
                if (val is not null && rootId < 0)
                {
                    foreach (var kv in _objects)
                        if (kv.Value == val) { rootId = kv.Key; break; }
                }
            }
            catch (EndOfStreamException) { Log("DeserializeBody() EndOfStreamException inside record — break"); break; }
        }

        Log($"DeserializeBody() END rootId={rootId}");
        if (rootId >= 0 && _objects.TryGetValue(rootId, out var r))
            return r;

        // Without a matched root, the result is the last value the shared registry enumerates.
        // That can be an object registered by the outer engine.
        object? last = null;
        foreach (var v in _objects.Values) last = v;
        return last;
    }

    // ──────────────────────────────────────────────────────────────────────
    // Record readers
    // ──────────────────────────────────────────────────────────────────────

    private void ReadStreamHeader()
    {
        // The stream must open with a SerializedStreamHeader. Its fields are logged but not used
        // to choose the root.
        var rt = _reader.ReadRecordType();
        Log($"ReadStreamHeader() rt={rt} ({(int)(byte)rt})");
        if (rt != RecordType.SerializedStreamHeader)
            throw new SerializationException($"Expected SerializedStreamHeader, got {rt}.");
        int rootId = _reader.ReadInt32();
        int headerId = _reader.ReadInt32();
        int major = _reader.ReadInt32();
        int minor = _reader.ReadInt32();
        Log($"ReadStreamHeader() RootId={rootId} HeaderId={headerId} Major={major} Minor={minor}");
    }

    private void ReadBinaryLibrary()
    {
        // Maps a library id to its assembly name for the class records that follow. A repeated id
        // overwrites the earlier name.
        int libId = _reader.ReadInt32();
        string libName = _reader.ReadLengthPrefixedString();
        _libraries[libId] = libName;
        Log($"ReadBinaryLibrary() id={libId} name={libName}");
    }

    private object? ReadClassWithMembersAndTypes(bool isSystem, out int objectId, out bool isFirst)
    {
        // The fields must be read in record order: id, type name, member count, all member names,
        // all binary types, then the extra type info for each member, and finally the library id.
        objectId = _reader.ReadInt32();
        string typeName = _reader.ReadLengthPrefixedString();
        int memberCount = _reader.ReadInt32();
        Log($"ReadClassWithMembersAndTypes() id={objectId} type={typeName} memberCount={memberCount}");

        var memberNames = new string[memberCount];
        for (int i = 0; i < memberCount; i++)
        {
            memberNames[i] = _reader.ReadLengthPrefixedString();
            Log($"  member[{i}] name={memberNames[i]}");
        }

        var binaryTypes = new BinaryType[memberCount];
        for (int i = 0; i < memberCount; i++)
        {
            binaryTypes[i] = _reader.ReadBinaryType();
            Log($"  member[{i}] binaryType={binaryTypes[i]}");
        }

        var typeInfos = new object?[memberCount];
        for (int i = 0; i < memberCount; i++)
        {
            try
            {
                // Extra type info is present only for some binary types; ReadBinaryTypeInfo
                // consumes no bytes for the others.
                typeInfos[i] = ReadBinaryTypeInfo(binaryTypes[i]);
                Trace($"  member[{i}] typeInfo={FormatTypeInfo(typeInfos[i])}");
            }
            catch (Exception ex)
            {
                // Captures the bytes around the failure point before rethrowing, because the
                // stream can no longer be parsed past this point.
                var window = _reader.TryReadWindowHex(24, 24);
                Trace($"  member[{i}] typeInfo READ FAILED bt={binaryTypes[i]} ex={ex.GetType().Name}: {ex.Message}");
                Trace($"  member[{i}] typeInfo READ FAILED window +/-24: {window}");
                throw;
            }
        }

        // System class records carry no library id. Id 0, like an id with no BinaryLibrary entry,
        // leaves the assembly name null.
        int libraryId = isSystem ? 0 : _reader.ReadInt32();
        string? libraryName = libraryId != 0 && _libraries.TryGetValue(libraryId, out var ln) ? ln : null;
        Log($"  libraryId={libraryId} assemblyName={libraryName ?? "(system)"}");

        var tmpl = new ClassTemplate(typeName, libraryName, memberNames, binaryTypes, typeInfos);
        // The template is stored under this object's id, so a later ClassWithId naming this id as
        // its metadata can reuse the member layout.
        _classTemplates[objectId] = tmpl;

        // Always true; every caller discards it.
        isFirst = true;
        return ReadClassBody(objectId, tmpl);
    }

    private object? ReadClassWithId(out int objectId)
    {
        objectId = _reader.ReadInt32();
        // A ClassWithId carries no member layout of its own: metadataId points to an earlier class
        // record whose template describes the values that follow.
        int metadataId = _reader.ReadInt32();
        Log($"ReadClassWithId() id={objectId} metadataId={metadataId}");

        if (!_classTemplates.TryGetValue(metadataId, out var tmpl))
            throw new SerializationException($"ClassWithId references unknown metadata objectId {metadataId}.");

        // Aliasing lets a later ClassWithId name this object as its metadata as well.
        _classTemplates[objectId] = tmpl;   // alias the same template under this ID
        return ReadClassBody(objectId, tmpl);
    }

    private object? ReadClassWithMembersNoTypes(bool isSystem, out int objectId)
    {
        objectId = _reader.ReadInt32();
        string typeName = _reader.ReadLengthPrefixedString();
        int memberCount = _reader.ReadInt32();

        var memberNames = new string[memberCount];
        for (int i = 0; i < memberCount; i++)
            memberNames[i] = _reader.ReadLengthPrefixedString();

        int libraryId = isSystem ? 0 : _reader.ReadInt32();
        string? libraryName = libraryId != 0 && _libraries.TryGetValue(libraryId, out var ln) ? ln : null;
        Log($"ReadClassWithMembersNoTypes() id={objectId} type={typeName} memberCount={memberCount}");

        // All members are Object type — values are always inline
        var binaryTypes = Enumerable.Repeat(BinaryType.Object, memberCount).ToArray();
        var typeInfos = new object?[memberCount];
        var tmpl = new ClassTemplate(typeName, libraryName, memberNames, binaryTypes, typeInfos);
        _classTemplates[objectId] = tmpl;

        return ReadClassBody(objectId, tmpl);
    }

    private object? ReadClassBody(int objectId, ClassTemplate tmpl)
    {
        // Resolve the CLR type
        Type type;
        // An unresolvable type is rethrown after logging, which aborts the whole deserialization.
        try { type = ResolveType(tmpl.TypeName, tmpl.AssemblyName); }
        catch (SerializationException ex)
        {
            Log($"ReadClassBody() CANNOT RESOLVE type={tmpl.TypeName} — {ex.Message}");
            throw;
        }

        // Check for surrogate
        ISerializationSurrogate? surrogate = null;
        if (_surrogates != null)
        {
            // A surrogate sends the type down the SerializationInfo path below, just as if it
            // implemented ISerializable.
            surrogate = _surrogates.GetSurrogate(type, _context, out _);
        }

        // Does this type implement ISerializable?
        bool hasISerializable = surrogate != null || typeof(ISerializable).IsAssignableFrom(type);

        object? uninitObj = null;
        if (!hasISerializable)
        {
            // Allocate without calling any constructors
            uninitObj = TypeHelpers.CreateUninitializedObject(type);
            // Registered before its members are read, so a member that refers back to this object
            // resolves to the same instance. ISerializable objects are registered only after
            // construction, so references back to them become forward references.
            _objects[objectId] = uninitObj;
        }

        // For ISerializable types we accumulate into a SerializationInfo
        // For non-ISerializable we set fields directly
        SerializationInfo? si = hasISerializable
            ? new SerializationInfo(type, new FormatterConverter())
            : null;

        // Get serializable fields for reflection setting (non-ISerializable path)
        var fields = hasISerializable ? null : TypeHelpers.GetSerializableMembers(type).Cast<FieldInfo>().ToArray();

        // ── Read each member ──────────────────────────────────────────────────
        bool membersLater = false;
        for (int i = 0; i < tmpl.MemberNames.Length; i++)
        {
            var memberName = tmpl.MemberNames[i];
            var bt = tmpl.BinaryTypes[i];
            object? typeInfo = tmpl.TypeInfos[i];

            // Saved for the diagnostic message thrown on an unexpected inline record.
            _lastInlineContext = $"type={type.FullName}, memberIndex={i}, memberName={memberName}, bt={bt}";
            Trace($"  ReadClassBody() member[{i}] name={memberName} bt={bt}");
            object? memberVal = ReadMemberValue(bt, typeInfo);
            Log($"  ReadClassBody() member[{i}] value={memberVal?.GetType().Name ?? "null"}");

            if (si != null)
            {
                // The referenced object does not exist yet. SiFixup adds the value later, and
                // membersLater makes the constructor wait for it.
                if (memberVal is ForwardReference fwd)
                {
                    // Forward reference — queue fixup
                    _fixups.Add(new SiFixup(si, memberName, fwd.ObjectId));
                    membersLater = true;
                }
                else
                {
                    si.AddValue(memberName, memberVal);
                }
            }
            // The record names each member, in its writer's order: a base class's field may carry its class's name ("Base+field").
            else if (fields != null && (i < fields.Length && fields[i].Name == memberName ? fields[i]
                : fields.FirstOrDefault(f => f.Name == memberName || f.DeclaringType!.Name + "+" + f.Name == memberName)) is FieldInfo field)
            {
                if (memberVal is ForwardReference fwd)
                {
                    // FieldFixup sets this field on the same instance once the target id is
                    // registered.
                    _fixups.Add(new FieldFixup(uninitObj!, field, fwd.ObjectId));
                }
                else
                {
                    TypeHelpers.SetField(uninitObj!, field, memberVal);
                }
            }
        }

        // Call ISerializable constructor if applicable
        object? result;
        if (hasISerializable)
        {
            if (surrogate != null)
            {
                // Use surrogate to construct the object
                var surrogateObj = TypeHelpers.CreateUninitializedObject(type);
                // The surrogate receives an uninitialized instance; a non-null return value
                // replaces that instance.
                result = surrogate.SetObjectData(surrogateObj, si!, _context, _surrogates) ?? surrogateObj;
            }
            else
            {
                // Try to invoke the serialization constructor
                var ctor = type.GetConstructor(
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                    null,
                    new[] { typeof(SerializationInfo), typeof(StreamingContext) },
                    null);

                // A member referred to forward (an array written after this record) is in the SerializationInfo only
                // once the fixups run: the constructor runs then, on the object already handed out.
                if (ctor != null && membersLater && !type.IsValueType)
                {
                    // An uninitialized placeholder is registered under the id, so references
                    // resolve to it now. CtorFixup later runs the constructor on this same
                    // instance, after the SiFixups have filled the SerializationInfo. The early
                    // return skips the IObjectReference handling below for this object.
                    _objects[objectId] = result = TypeHelpers.CreateUninitializedObject(type);
                    _fixups.Add(new CtorFixup(objectId, ctor, new object?[] { si, _context }));
                    return result;
                }
                else if (ctor != null)
                {
                    // If the constructor throws, an uninitialized instance with no fields set is
                    // used instead.
                    try { result = ctor.Invoke(new object?[] { si, _context }); }
                    catch (Exception ex)
                    {
                        Log($"ReadClassBody() ISerializable ctor FAILED for {type.FullName}: {ex.Message}");
                        result = TypeHelpers.CreateUninitializedObject(type);
                    }
                }
                else
                {
                    // Fall back to uninitialized
                    result = TypeHelpers.CreateUninitializedObject(type);
                }
            }

            // Handle IObjectReference
            if (result is IObjectReference iref)
            {
                // An IObjectReference is replaced by the object it reports; if GetRealObject
                // throws, the reference object itself is kept.
                try { result = iref.GetRealObject(_context); }
                catch (Exception ex) { Log($"ReadClassBody() GetRealObject FAILED: {ex.Message}"); }
            }

            // Registered only at this point, so references to this id read inside its own members
            // were forward references.
            _objects[objectId] = result;
        }
        else
        {
            // Already registered under objectId before its members were read.
            result = uninitObj;
        }

        Log($"ReadClassBody() DONE id={objectId} type={type.Name} result={result?.GetType().Name ?? "null"}");
        return result;
    }

    private Array ReadArraySinglePrimitive(out int objectId)
    {
        // Layout: id, length, primitive type, then length raw values with no record before each
        // one.
        objectId = _reader.ReadInt32();
        int length = _reader.ReadInt32();
        var pt = _reader.ReadPrimitiveType();
        var elemType = PrimitiveTypeToClrType(pt);
        var arr = Array.CreateInstance(elemType, length);
        for (int i = 0; i < length; i++)
            arr.SetValue(_reader.ReadPrimitiveValue(pt), i);

        Log($"ReadArraySinglePrimitive() id={objectId} length={length} pt={pt}");
        return arr;
    }

    private Array ReadArraySingleObject(out int objectId)
    {
        objectId = _reader.ReadInt32();
        int length = _reader.ReadInt32();
        // Elements not written, such as those covered by a null run, stay at the array default of
        // null.
        var arr = new object?[length];
        // Register early so MemberReference cycles resolve
        _objects[objectId] = arr;
        Log($"ReadArraySingleObject() id={objectId} length={length}");
        int i = 0;
        while (i < length)
        {
            int nulls;
            // nulls is the number of extra nulls after this element. For example, with length 5
            // and records string, ObjectNullMultiple256 with count 3, string: i=0 gets the string;
            // i=1 is null with nulls=2, so i jumps to 4; i=4 gets the second string.
            object? val = ReadInlineValue(out nulls);
            // An element that refers to an object not yet read is filled in later by an ArrayFixup
            // at index i.
            if (val is ForwardReference fwd)
                _fixups.Add(new ArrayFixup(arr, new[] { i }, fwd.ObjectId));
            else
                arr[i] = val;
            i++;
            // MultiNull: skip remainder of run
            i += nulls;
        }
        return arr;
    }

    private Array ReadArraySingleString(out int objectId)
    {
        objectId = _reader.ReadInt32();
        int length = _reader.ReadInt32();
        var arr = new string?[length];
        _objects[objectId] = arr;
        Log($"ReadArraySingleString() id={objectId} length={length}");
        int i = 0;
        while (i < length)
        {
            int nulls;
            // Only string values are stored; any other value read here leaves the slot null.
            arr[i] = ReadInlineValue(out nulls) as string;
            i++;
            // MultiNull: skip remainder of run
            i += nulls;
        }
        return arr;
    }

    private Array ReadBinaryArray(out int objectId)
    {
        // Layout: id, array kind, rank, one length per dimension, lower bounds for the Offset
        // kinds only, then the element binary type and its extra info.
        objectId = _reader.ReadInt32();
        var bat  = _reader.ReadBinaryArrayType();
        int rank = _reader.ReadInt32();

        var lengths = new int[rank];
        for (int i = 0; i < rank; i++) lengths[i] = _reader.ReadInt32();

        Log($"ReadBinaryArray() id={objectId} bat={bat} rank={rank} lengths=[{string.Join(",", lengths)}]");

        int[]? lowerBounds = null;
        if (bat is BinaryArrayType.SingleOffset or BinaryArrayType.JaggedOffset or BinaryArrayType.RectangularOffset)
        {
            lowerBounds = new int[rank];
            for (int i = 0; i < rank; i++) lowerBounds[i] = _reader.ReadInt32();
        }

        var elemBT  = _reader.ReadBinaryType();
        var elemInfo = ReadBinaryTypeInfo(elemBT);

        // Resolving the element type can throw SerializationException for Class or SystemClass
        // elements whose type cannot be found.
        var elemType = BinaryTypeToClrType(elemBT, elemInfo);

        Array arr;
        if (lowerBounds != null)
            arr = Array.CreateInstance(elemType, lengths, lowerBounds);
        else
            arr = Array.CreateInstance(elemType, lengths);

        // Register early so member references can resolve
        _objects[objectId] = arr;

        // Compute total element count
        int total = 1;
        // Product of all dimension lengths; lengths [2,3] give 6 elements, which are read in
        // row-major order.
        foreach (int l in lengths) total *= l;

        int nullRun = 0;
        for (int flat = 0; flat < total; flat++)
        {
            // Skips positions covered by a null run. A run with count 3 read at flat 1 sets
            // nullRun 2, so flats 2 and 3 are skipped and flat 4 is read next.
            if (nullRun > 0) { nullRun--; continue; }
            int nulls = 0;
            // A primitive element is a raw value with no record in front, as the declared element type has it.
            object? val = elemBT == BinaryType.Primitive ? _reader.ReadPrimitiveValue((PrimitiveType)elemInfo!) : ReadInlineValue(out nulls);
            Log($"  BinaryArray element[{flat}/{total}] nullsFollowing={nulls} val={val?.GetType().Name ?? "null"}");
            nullRun = nulls;
            if (val is ForwardReference fwd)
                _fixups.Add(new ArrayFixup(arr, ComputeIndices(flat, lengths, lowerBounds, rank), fwd.ObjectId));
            else
                arr.SetValue(val, ComputeIndices(flat, lengths, lowerBounds, rank));
        }

        return arr;
    }

    // ──────────────────────────────────────────────────────────────────────
    // Inline value reader (doesn't know if it's array-element or member)
    // ──────────────────────────────────────────────────────────────────────

    private object? ReadInlineValue() { int dummy; return ReadInlineValue(out dummy); }

    /// <summary>
    /// Reads one record-type byte and decodes the value that follows. nullsFollowing is non-zero
    /// only after the multi-null records.
    /// </summary>
    private object? ReadInlineValue(out int nullsFollowing)
    {
        nullsFollowing = 0;
        var rt = _reader.ReadRecordType();
        Trace($"ReadInlineValue() rt={rt} ({(int)(byte)rt})");
        return ReadInlineValueAfterRecordType(rt, ref nullsFollowing);
    }

    private object? ReadInlineValueAfterRecordType(RecordType rt, ref int nullsFollowing)
    {
        switch (rt)
        {
            case RecordType.ObjectNull:
                return null;

            case RecordType.ObjectNullMultiple256:
                // The count includes the null being returned, so a count of 4 means 3 more nulls
                // follow.
                nullsFollowing = _reader.ReadByte() - 1;
                return null;

            case RecordType.ObjectNullMultiple:
                nullsFollowing = _reader.ReadInt32() - 1;
                return null;

            case RecordType.BinaryObjectString:
            {
                int id = _reader.ReadInt32();
                string value = _reader.ReadLengthPrefixedString();
                // Strings have their own ObjectId, so they are registered and can be referenced
                // later.
                return DecodeStringValue(id, value);
            }

            case RecordType.MemberReference:
            {
                int refId = _reader.ReadInt32();
                // An id already in the registry returns its object. Otherwise a ForwardReference
                // placeholder is returned, and each caller must turn it into a fixup.
                if (_objects.TryGetValue(refId, out var resolved))
                    return resolved;
                return new ForwardReference(refId);
            }

            case RecordType.MemberPrimitiveTyped:
            {
                var pt  = _reader.ReadPrimitiveType();
                // The primitive value is returned as is and is not registered.
                return _reader.ReadPrimitiveValue(pt);
            }

            case RecordType.BinaryLibrary:
                // A library record can come before the value it serves. It is stored, and then the
                // real value record is read, with the null-run count passed through.
                ReadBinaryLibrary();
                return ReadInlineValue(out nullsFollowing);

            case RecordType.SystemClassWithMembersAndTypes:
            case RecordType.ClassWithMembersAndTypes:
            {
                bool isSystem = (rt == RecordType.SystemClassWithMembersAndTypes);
                var obj = ReadClassWithMembersAndTypes(isSystem, out int objId, out _);
                // If the object was already registered (like byte[]), return the registered version
                if (_objects.TryGetValue(objId, out var registeredObj))
                    return registeredObj;
                return obj;
            }

            case RecordType.ClassWithId:
            {
                var obj = ReadClassWithId(out int objId);
                if (obj != null) _objects[objId] = obj;
                return obj;
            }

            case RecordType.BinaryArray:
            {
                var arr = ReadBinaryArray(out int arrId);
                _objects[arrId] = arr;
                return arr;
            }

            case RecordType.ArraySinglePrimitive:
            {
                var arr = ReadArraySinglePrimitive(out int arrId);
                _objects[arrId] = arr;
                return arr;
            }

            case RecordType.ArraySingleObject:
            {
                var arr = ReadArraySingleObject(out int arrId);
                _objects[arrId] = arr;
                return arr;
            }

            case RecordType.ArraySingleString:
            {
                var arr = ReadArraySingleString(out int arrId);
                _objects[arrId] = arr;
                return arr;
            }

            // Handle nested SerializedStreamHeader inside member-only records
            // (memberPrimitiveTyped, byte[], object containing a baked payload)
            case RecordType.SerializedStreamHeader:
            {
                // The sentinel test only changes the log text. Both branches start a nested engine
                // that shares the reader, registry and fixups, and return the value
                // DeserializeBody produces once the inner MessageEnd is consumed.
                int rootId = _reader.ReadInt32(), hid = _reader.ReadInt32(), maj = _reader.ReadInt32(), min = _reader.ReadInt32();
                bool sentinel = maj == 1 && min == 0 && hid == 1 && rootId >= 1;
                Log($"ReadInlineValueAfterRecordType() SerializedStreamHeader: " +
                    $"RootId={rootId} HeaderId={hid} " +
                    $"Major={maj} Minor={min} isReal={sentinel}");
                if (sentinel)
                {
                    // baked-payload: parse records until MessageEnd
                    var nested = new NrbfDeserializerEngine(_reader, _surrogates, _binder, _context, _objects, _fixups);
                    return nested.DeserializeBody(out int _);
                }
                Log($"ReadInlineValueAfterRecordType() non-standard header — consume envelope bytes and continue with DeserializeBody");
                var nested2 = new NrbfDeserializerEngine(_reader, _surrogates, _binder, _context, _objects, _fixups);
                return nested2.DeserializeBody(out int _);
            }

            // Stream contained a bare MessageEnd — treat as null
            case RecordType.MessageEnd:
                // A MessageEnd met where a value is expected yields null.
                return null;

            default:
                ThrowUnexpectedInlineRecordType(rt, nameof(ReadInlineValueAfterRecordType));
                return null; // unreachable
        }
    }

    private void ThrowUnexpectedInlineRecordType(RecordType rt, string callSite)
    {
        // Gathers reader position, pushback count, table sizes, the current member context and the
        // hex window the reader reports. These are logged and put into the exception text.
        long streamPos = _reader.StreamPosition;
        int pushback = _reader.PushbackCount;
        string ctx = _reader.CanSeek
            ? $"streamPos={streamPos}, pushbackCount={pushback}, objects={_objects.Count}, libraries={_libraries.Count}, templates={_classTemplates.Count}, inlineContext=[{_lastInlineContext}]"
            : $"streamPos=(non-seekable), pushbackCount={pushback}, objects={_objects.Count}, libraries={_libraries.Count}, templates={_classTemplates.Count}, inlineContext=[{_lastInlineContext}]";
        string windowHex = _reader.TryReadWindowHex(32, 32);
        string recentEvents = string.Join(" || ", _recentEvents);
        Log($"{callSite} UNEXPECTED rt={rt} ({(int)(byte)rt}) {ctx}");
        Log($"{callSite} WINDOW_HEX +/-32: {windowHex}");
        Log($"{callSite} RECENT_EVENTS: {recentEvents}");

        throw new SerializationException(
            $"Unexpected inline record type: {rt} (value={(int)(byte)rt}). " +
            $"This may indicate stream misalignment or an unsupported record type. Diagnostics: {ctx}. WindowHex(+/-32): {windowHex}");
    }

    // ──────────────────────────────────────────────────────────────────────
    // Member value reader (dispatches by BinaryType)
    // ──────────────────────────────────────────────────────────────────────

    private object? ReadMemberValue(BinaryType bt, object? typeInfo)
    {
        // Primitive members are raw values with no record in front, and their type info must be a
        // PrimitiveType. Every other listed kind starts with its own record, so it goes through
        // ReadInlineValue.
        switch (bt)
        {
            case BinaryType.Primitive:
                return _reader.ReadPrimitiveValue((PrimitiveType)typeInfo!);

            case BinaryType.String:
            case BinaryType.Object:
            case BinaryType.SystemClass:
            case BinaryType.Class:
            case BinaryType.ObjectArray:
            case BinaryType.StringArray:
            case BinaryType.PrimitiveArray:
                return ReadInlineValue();

            default:
                // Any other binary type cannot be read as a member.
                throw new SerializationException($"Unexpected BinaryType: {bt}");
        }
    }

    // ──────────────────────────────────────────────────────────────────────
    // BinaryTypeInfo helpers
    // ──────────────────────────────────────────────────────────────────────

    private object? ReadBinaryTypeInfo(BinaryType bt)
    {
        // The result is a PrimitiveType, a string type name, a ClassTypeInfo or null, depending on
        // bt. ReadMemberValue and BinaryTypeToClrType later cast it according to the same bt.
        switch (bt)
        {
            case BinaryType.Primitive:
            case BinaryType.PrimitiveArray:
                return _reader.ReadPrimitiveType();

            case BinaryType.SystemClass:
                return _reader.ReadLengthPrefixedString(); // additional type name like "System.String[]"

            case BinaryType.Class:
                return ReadClassTypeInfo();

            default:
                return null;
        }
    }

    private ClassTypeInfo ReadClassTypeInfo()
    {
        string className = _reader.ReadLengthPrefixedString();
        int libId = _reader.ReadInt32();
        // A library id with no BinaryLibrary entry leaves the assembly name null, so ResolveType
        // falls back to searching without it.
        string? assemblyName = _libraries.TryGetValue(libId, out var ln) ? ln : null;
        return new ClassTypeInfo(className, assemblyName);
    }

    // ──────────────────────────────────────────────────────────────────────
    // String / type resolution helpers
    // ──────────────────────────────────────────────────────────────────────

    private static string FormatTypeInfo(object? typeInfo)
    {
        // Turns type info into readable text for trace messages only.
        if (typeInfo is null)
            return "null";

        if (typeInfo is ClassTypeInfo ci)
            return $"ClassTypeInfo(TypeName={ci.TypeName}, AssemblyName={ci.AssemblyName ?? "(null)"})";

        return typeInfo.ToString() ?? typeInfo.GetType().Name;
    }

    private object? DecodeStringValue(int id, string raw)
    {
        // A string with the sentinel prefix holds a type name. For example, prefix +
        // "System.Int32, mscorlib" is first tried with Type.GetType, and then "System.Int32", the
        // part before the first comma, is looked up in each loaded assembly. If nothing is found,
        // the raw string is kept. The result is registered under id in every case.
        if (raw.StartsWith(RuntimeTypeSentinel, StringComparison.Ordinal))
        {
            var typeAssemblyQualifiedName = raw.Substring(RuntimeTypeSentinel.Length);
            // BCL types survive the AssemblyQualifiedName round-trip perfectly
            var type = Type.GetType(typeAssemblyQualifiedName, throwOnError: false);
            if (type is null)
            {
                // Try loading any assembly that might define it
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try { type = a.GetType(typeAssemblyQualifiedName.Split(',')[0].Trim(), false); } catch { }
                    if (type is not null) break;
                }
            }
            object val = type is not null ? type : raw; // fall back to string if not resolvable
            _objects[id] = val;
            return val;
        }
        _objects[id] = raw;
        return raw;
    }

    /// <summary>
    /// Resolution is tried in a fixed order: binder, Assembly.Load plus GetType, Type.GetType on
    /// the bare name, the name joined with the assembly name, then every loaded assembly. The first
    /// non-null result wins, and if all fail an exception is thrown.
    /// </summary>
    private Type ResolveType(string typeName, string? assemblyName)
    {
        // Use the supplied binder first
        if (_binder != null)
        {
            // The binder gets an empty assembly name when none is known. A null result from the
            // binder falls through to the other lookups.
            var asmName  = assemblyName ?? string.Empty;
            var bindType = _binder.BindToType(asmName, typeName);
            if (bindType != null) return bindType;
        }

        // Try to load via assembly name
        if (assemblyName != null)
        {
            try
            {
                var asm  = Assembly.Load(new AssemblyName(assemblyName));
                var type = asm.GetType(typeName);
                if (type != null) return type;
            }
            catch (Exception) { /* continue */ }
        }

        // Try Type.GetType with fully-qualified name
        var t = Type.GetType(typeName);
        if (t != null) return t;

        // Try with assembly appended
        if (assemblyName != null)
        {
            t = Type.GetType($"{typeName}, {assemblyName}");
            if (t != null) return t;
        }

        // Search all loaded assemblies
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            try
            {
                var candidate = asm.GetType(typeName);
                if (candidate != null) return candidate;
            }
            catch { }
        }

        throw new SerializationException(
            $"Cannot resolve type '{typeName}' from assembly '{assemblyName ?? "(null)"}'. " +
            "Ensure the assembly containing this type is loaded before deserializing.");
    }

    // ──────────────────────────────────────────────────────────────────────
    // Fixup: apply forward references after stream parsing
    // ──────────────────────────────────────────────────────────────────────

    private void ApplyFixups()
    {
        // OrderBy is stable, and false sorts before true. Field, array and SerializationInfo
        // fixups therefore run in queue order, and constructor fixups run last, when each
        // SerializationInfo is complete.
        foreach (var fixup in _fixups.OrderBy(f => f is CtorFixup))
        {
            // A target that never appeared is skipped, so the field, slot or SerializationInfo
            // entry keeps its default.
            if (!_objects.TryGetValue(fixup.ObjectId, out var resolved))
            {
                // Object never resolved — leave as null
                Log($"ApplyFixups() WARNING: forward reference to objectId {fixup.ObjectId} was never resolved — skipping");
                continue;
            }
            fixup.Apply(resolved);
        }
    }

    // ──────────────────────────────────────────────────────────────────────
    // IDeserializationCallback support
    // ──────────────────────────────────────────────────────────────────────

    private void CallOnDeserialized()
    {
        // Every registered value, including strings and arrays, is checked. Each one implementing
        // IDeserializationCallback is called with the engine as sender, and its exceptions are
        // logged and ignored.
        foreach (var obj in _objects.Values)
        {
            if (obj is IDeserializationCallback cb)
            {
                try { cb.OnDeserialization(this); }
                catch (Exception ex) { Log($"CallOnDeserialized() WARNING: {ex.Message}"); }
            }
        }
    }

    // ──────────────────────────────────────────────────────────────────────
    // Helper types
    // ──────────────────────────────────────────────────────────────────────

    private sealed class ClassTemplate
    {
        /// <summary>
        /// Parallel arrays indexed by member position. The shape of TypeInfos[i] depends on
        /// BinaryTypes[i], as produced by ReadBinaryTypeInfo.
        /// </summary>
        public string TypeName { get; }
        public string? AssemblyName { get; }
        public string[] MemberNames { get; }
        public BinaryType[] BinaryTypes { get; }
        public object?[] TypeInfos { get; }

        public ClassTemplate(string typeName, string? assemblyName,
            string[] memberNames, BinaryType[] binaryTypes, object?[] typeInfos)
        {
            TypeName       = typeName;
            AssemblyName   = assemblyName;
            MemberNames    = memberNames;
            BinaryTypes    = binaryTypes;
            TypeInfos      = typeInfos;
        }
    }

    /// <summary>
    /// Type info for a member of BinaryType.Class: the class name and its assembly name, resolved
    /// through the library table.
    /// </summary>
    private sealed class ClassTypeInfo
    {
        public string TypeName { get; }
        public string? AssemblyName { get; }

        public ClassTypeInfo(string typeName, string? assemblyName)
        {
            TypeName     = typeName;
            AssemblyName = assemblyName;
        }
    }

    /// <summary>
    /// Placeholder for an id not yet in the registry when a MemberReference is read. Readers that
    /// receive it queue a Fixup instead of storing it.
    /// </summary>
    private sealed class ForwardReference
    {
        public int ObjectId { get; }
        public ForwardReference(int objectId) { ObjectId = objectId; }
    }

    // ──────────────────────────────────────────────────────────────────────
    // Fixup helpers
    // ──────────────────────────────────────────────────────────────────────

    private abstract class Fixup
    {
        /// <summary>
        /// The id whose registry value is passed to Apply once parsing has finished.
        /// </summary>
        internal abstract int ObjectId { get; }
        internal abstract void Apply(object? resolved);
    }

    private sealed class FieldFixup : Fixup
    {
        private readonly object _target;
        private readonly FieldInfo _field;
        private readonly int _objectId;

        internal override int ObjectId => _objectId;

        internal FieldFixup(object target, FieldInfo field, int objectId)
        {
            _target   = target;
            _field    = field;
            _objectId = objectId;
        }

        /// <summary>
        /// Writes the resolved object into the field of the instance that was being built.
        /// </summary>
        internal override void Apply(object? resolved)
            => _field.SetValue(_target, resolved);
    }

    private sealed class ArrayFixup : Fixup
    {
        private readonly Array _array;
        private readonly int[] _indices;
        private readonly int _objectId;

        internal override int ObjectId => _objectId;

        internal ArrayFixup(Array array, int[] indices, int objectId)
        {
            _array    = array;
            _indices  = indices;
            _objectId = objectId;
        }

        /// <summary>
        /// Indices hold one entry per dimension, with lower bounds already added.
        /// </summary>
        internal override void Apply(object? resolved)
            => _array.SetValue(resolved, _indices);
    }

    private sealed class SiFixup : Fixup
    {
        private readonly SerializationInfo _si;
        private readonly string _name;
        private readonly int _objectId;

        internal override int ObjectId => _objectId;

        internal SiFixup(SerializationInfo si, string name, int objectId)
        {
            _si       = si;
            _name     = name;
            _objectId = objectId;
        }

        /// <summary>
        /// Adds the late member to the SerializationInfo. For reference types whose constructor was
        /// deferred, the constructor sees it because CtorFixups run after all SiFixups.
        /// </summary>
        internal override void Apply(object? resolved)
            => _si.AddValue(_name, resolved);
    }

    /// <summary>
    /// ObjectId is the object's own id, so Apply receives the registered placeholder. Invoking the
    /// constructor on that existing instance makes every reference handed out earlier see the
    /// constructed state.
    /// </summary>
    private sealed class CtorFixup : Fixup
    {
        private readonly int _objectId;
        private readonly ConstructorInfo _ctor;
        private readonly object?[] _args;

        internal override int ObjectId => _objectId;

        internal CtorFixup(int objectId, ConstructorInfo ctor, object?[] args)
        {
            _objectId = objectId;
            _ctor     = ctor;
            _args     = args;
        }

        internal override void Apply(object? resolved)
        {
            try { _ctor.Invoke(resolved, _args); }
            catch (Exception ex) { Log($"CtorFixup ISerializable ctor FAILED for {_ctor.DeclaringType?.FullName}: {ex.Message}"); }
        }
    }

    // ──────────────────────────────────────────────────────────────────────
    // Static helper functions
    // ──────────────────────────────────────────────────────────────────────

    private static int[] ComputeIndices(int flatIndex, int[] lengths, int[]? lowerBounds, int rank)
    {
        // Row-major order, with the last dimension changing fastest. For lengths [2,3] and flat 4:
        // i=1 gives 4%3=1 and flat becomes 1; i=0 gives 1%2=1, so the result is [1,1]. With lower
        // bounds [10,0] it becomes [11,1].
        var indices = new int[rank];
        for (int i = rank - 1; i >= 0; i--)
        {
            indices[i] = flatIndex % lengths[i] + (lowerBounds?[i] ?? 0);
            flatIndex  /= lengths[i];
        }
        return indices;
    }

    /// <summary>
    /// Primitive types not listed map to object.
    /// </summary>
    private static Type PrimitiveTypeToClrType(PrimitiveType pt) => pt switch
    {
        PrimitiveType.Boolean  => typeof(bool),
        PrimitiveType.Byte     => typeof(byte),
        PrimitiveType.SByte    => typeof(sbyte),
        PrimitiveType.Int16    => typeof(short),
        PrimitiveType.UInt16   => typeof(ushort),
        PrimitiveType.Int32    => typeof(int),
        PrimitiveType.UInt32   => typeof(uint),
        PrimitiveType.Int64    => typeof(long),
        PrimitiveType.UInt64   => typeof(ulong),
        PrimitiveType.Single   => typeof(float),
        PrimitiveType.Double   => typeof(double),
        PrimitiveType.Char     => typeof(char),
        PrimitiveType.Decimal  => typeof(decimal),
        PrimitiveType.TimeSpan => typeof(TimeSpan),
        PrimitiveType.DateTime => typeof(DateTime),
        PrimitiveType.String   => typeof(string),
        _                      => typeof(object),
    };

    /// <summary>
    /// Gives the CLR element type for BinaryArray. A SystemClass type name is resolved without an
    /// assembly name, and a Class element uses its library's assembly name.
    /// </summary>
    private Type BinaryTypeToClrType(BinaryType bt, object? typeInfo) => bt switch
    {
        BinaryType.Primitive    => PrimitiveTypeToClrType((PrimitiveType)typeInfo!),
        BinaryType.String       => typeof(string),
        BinaryType.Object       => typeof(object),
        BinaryType.ObjectArray  => typeof(object[]),
        BinaryType.StringArray  => typeof(string[]),
        BinaryType.PrimitiveArray =>
            PrimitiveTypeToClrType((PrimitiveType)typeInfo!).MakeArrayType(),
        BinaryType.SystemClass  => ResolveType((string)typeInfo!, null),
        BinaryType.Class        =>
            ResolveType(((ClassTypeInfo)typeInfo!).TypeName, ((ClassTypeInfo)typeInfo!).AssemblyName),
        _                       => typeof(object),
    };
}

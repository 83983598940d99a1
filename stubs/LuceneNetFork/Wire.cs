// Stand-in for the Lucene.Net fork's types travelling on the wire: surrogates that let the compact writer carry the
// served Lucene.Net 4.8 objects a module call holds (documents and their fields, terms, queries, a writer's
// configuration and analyzer, search results), registered as soon as this assembly is used.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Alachisoft.NCache.Serialization;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis.Util;
using Lucene.Net.Documents;
using Lucene.Net.Facet;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Util;

namespace Lucene.Net
{
    internal static class WireSurrogates
    {
        // Lucene.Net has no getter for the version a writer configuration or an analyzer was made for: read from
        // their fields.
        private static readonly System.Reflection.FieldInfo ConfigVersion = typeof(LiveIndexWriterConfig).GetField("matchVersion", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        private static readonly System.Reflection.FieldInfo AnalyzerVersion = typeof(StopwordAnalyzerBase).GetField("m_matchVersion", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        [ModuleInitializer]
        internal static void Register()
        {
            Add<Document>((document, info) => info.AddValue("fields", document.Fields.ToArray()), info =>
            {
                Document document = new Document();
                foreach (IIndexableField field in (IIndexableField[])info.GetValue("fields", typeof(IIndexableField[])))
                    document.Add(field);
                return document;
            });
            Add<Field>(WriteField, ReadField);
            // A facet field carries its dimension and path (FacetsConfig.Build on the node turns it into indexed fields).
            Add<FacetField>((field, info) => { info.AddValue("dim", field.Dim); info.AddValue("path", field.Path); },
                info => new FacetField(info.GetString("dim"), (string[])info.GetValue("path", typeof(string[]))));
            Add<Term>((term, info) => { info.AddValue("field", term.Field); info.AddValue("bytes", Bytes(term.Bytes)); },
                info => new Term(info.GetString("field"), new BytesRef((byte[])info.GetValue("bytes", typeof(byte[])))));
            Add<TermQuery>((query, info) => { info.AddValue("term", query.Term); info.AddValue("boost", query.Boost); },
                info => new TermQuery((Term)info.GetValue("term", typeof(Term))) { Boost = info.GetSingle("boost") });
            Add<BooleanQuery>((query, info) =>
            {
                info.AddValue("queries", query.Clauses.Select(c => c.Query).ToArray());
                info.AddValue("occurs", query.Clauses.Select(c => c.Occur).ToArray());
                info.AddValue("coordDisabled", query.CoordDisabled);
                info.AddValue("minimumShouldMatch", query.MinimumNumberShouldMatch);
                info.AddValue("boost", query.Boost);
            }, info =>
            {
                BooleanQuery query = new BooleanQuery(info.GetBoolean("coordDisabled")) { MinimumNumberShouldMatch = info.GetInt32("minimumShouldMatch"), Boost = info.GetSingle("boost") };
                Query[] queries = (Query[])info.GetValue("queries", typeof(Query[]));
                Occur[] occurs = (Occur[])info.GetValue("occurs", typeof(Occur[]));
                for (int i = 0; i < queries.Length; i++)
                    query.Add(queries[i], occurs[i]);
                return query;
            });
            Add<MatchAllDocsQuery>((query, info) => info.AddValue("boost", query.Boost), info => new MatchAllDocsQuery { Boost = info.GetSingle("boost") });
            Add<IndexWriterConfig>((config, info) =>
            {
                info.AddValue("version", ConfigVersion.GetValue(config));
                info.AddValue("analyzer", config.Analyzer);
                info.AddValue("openMode", config.OpenMode);
            }, info => new IndexWriterConfig((LuceneVersion)info.GetValue("version", typeof(LuceneVersion)), (Analyzer)info.GetValue("analyzer", typeof(Analyzer)))
            {
                OpenMode = (OpenMode)info.GetValue("openMode", typeof(OpenMode))
            });
            // The stop words go back case-sensitive: the analyzer lowercases before its stop filter, so a set that
            // ignored case matches the same tokens.
            Add<StandardAnalyzer>((analyzer, info) =>
            {
                info.AddValue("version", AnalyzerVersion.GetValue(analyzer));
                info.AddValue("stopWords", analyzer.StopwordSet.ToArray());
                info.AddValue("maxTokenLength", analyzer.MaxTokenLength);
            }, info =>
            {
                LuceneVersion version = (LuceneVersion)info.GetValue("version", typeof(LuceneVersion));
                CharArraySet stopWords = new CharArraySet(version, (string[])info.GetValue("stopWords", typeof(string[])), false);
                return new StandardAnalyzer(version, stopWords) { MaxTokenLength = info.GetInt32("maxTokenLength") };
            });
            Add<TopDocs>((topDocs, info) =>
            {
                info.AddValue("totalHits", topDocs.TotalHits);
                info.AddValue("scoreDocs", topDocs.ScoreDocs);
                info.AddValue("maxScore", topDocs.MaxScore);
            }, info => new TopDocs(info.GetInt32("totalHits"), (ScoreDoc[])info.GetValue("scoreDocs", typeof(ScoreDoc[])), info.GetSingle("maxScore")));
            Add<ScoreDoc>((scoreDoc, info) =>
            {
                info.AddValue("doc", scoreDoc.Doc);
                info.AddValue("score", scoreDoc.Score);
                info.AddValue("shardIndex", scoreDoc.ShardIndex);
            }, info => new ScoreDoc(info.GetInt32("doc"), info.GetSingle("score"), info.GetInt32("shardIndex")));
        }

        /// <summary>The name, the field type's flags, the boost and the value: a number, a string or bytes.</summary>
        private static void WriteField(Field field, SerializationInfo info)
        {
            FieldType type = field.FieldType;
            info.AddValue("name", field.Name);
            info.AddValue("indexed", type.IsIndexed);
            info.AddValue("stored", type.IsStored);
            info.AddValue("tokenized", type.IsTokenized);
            info.AddValue("omitNorms", type.OmitNorms);
            info.AddValue("indexOptions", type.IndexOptions);
            info.AddValue("numericType", type.NumericType);
            info.AddValue("precisionStep", type.NumericPrecisionStep);
            info.AddValue("docValues", type.DocValueType);
            info.AddValue("vectors", type.StoreTermVectors);
            info.AddValue("vectorOffsets", type.StoreTermVectorOffsets);
            info.AddValue("vectorPositions", type.StoreTermVectorPositions);
            info.AddValue("vectorPayloads", type.StoreTermVectorPayloads);
            info.AddValue("boost", field.Boost);
            info.AddValue("value", field.NumericType switch
            {
                NumericFieldType.INT32 => field.GetInt32Value(),
                NumericFieldType.INT64 => field.GetInt64Value(),
                NumericFieldType.SINGLE => field.GetSingleValue(),
                NumericFieldType.DOUBLE => field.GetDoubleValue(),
                _ => (object)field.GetStringValue() ?? Bytes(field.GetBinaryValue())
            });
        }

        /// <summary>
        /// A string or bytes value goes back into a Field of the same type; a number into the numeric field of its
        /// type, a numeric doc-values field, or a stored field.
        /// </summary>
        private static object ReadField(SerializationInfo info)
        {
            FieldType type = new FieldType
            {
                IsIndexed = info.GetBoolean("indexed"),
                IsStored = info.GetBoolean("stored"),
                IsTokenized = info.GetBoolean("tokenized"),
                OmitNorms = info.GetBoolean("omitNorms"),
                IndexOptions = (IndexOptions)info.GetValue("indexOptions", typeof(IndexOptions)),
                NumericType = (NumericType)info.GetValue("numericType", typeof(NumericType)),
                NumericPrecisionStep = info.GetInt32("precisionStep"),
                DocValueType = (DocValuesType)info.GetValue("docValues", typeof(DocValuesType)),
                StoreTermVectors = info.GetBoolean("vectors"),
                StoreTermVectorOffsets = info.GetBoolean("vectorOffsets"),
                StoreTermVectorPositions = info.GetBoolean("vectorPositions"),
                StoreTermVectorPayloads = info.GetBoolean("vectorPayloads")
            };
            string name = info.GetString("name");
            object value = info.GetValue("value", typeof(object));
            Field field = value switch
            {
                byte[] bytes => new Field(name, new BytesRef(bytes), type),
                int number when type.NumericType == NumericType.INT32 => new Int32Field(name, number, type),
                long number when type.NumericType == NumericType.INT64 => new Int64Field(name, number, type),
                float number when type.NumericType == NumericType.SINGLE => new SingleField(name, number, type),
                double number when type.NumericType == NumericType.DOUBLE => new DoubleField(name, number, type),
                long number when type.DocValueType == DocValuesType.NUMERIC => new NumericDocValuesField(name, number),
                int number => new StoredField(name, number),
                long number => new StoredField(name, number),
                float number => new StoredField(name, number),
                double number => new StoredField(name, number),
                _ => new Field(name, (string)value, type)
            };
            field.Boost = info.GetSingle("boost");
            return field;
        }

        private static byte[] Bytes(BytesRef bytes) => bytes?.Bytes.AsSpan(bytes.Offset, bytes.Length).ToArray();

        private static void Add<T>(Action<T, SerializationInfo> write, Func<SerializationInfo, object> read)
        {
            CompactFormatterServices.RegisterCompactType(typeof(T), 0, new Surrogate<T>(write, read));
        }

        private sealed class Surrogate<T> : ISerializationSurrogate
        {
            private readonly Action<T, SerializationInfo> _write;
            private readonly Func<SerializationInfo, object> _read;

            public Surrogate(Action<T, SerializationInfo> write, Func<SerializationInfo, object> read)
            {
                _write = write;
                _read = read;
            }

            public void GetObjectData(object obj, SerializationInfo info, StreamingContext context) => _write((T)obj, info);

            public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector) => _read(info);
        }
    }
}

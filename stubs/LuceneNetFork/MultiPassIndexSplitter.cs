// Stand-in for the Lucene.Net fork's MultiPassIndexSplitter (Lucene's misc splitter, not served for Lucene.Net 4.8,
// with the fork's -indexName option): splits an index into parts, one pass per part, with Lucene.Net 4.8's writer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lucene.Net.Store;
using Lucene.Net.Util;

namespace Lucene.Net.Index
{
    /// <summary>
    /// Splits an index into parts: document n goes to part n % parts, or with -seq each part takes the next run of
    /// documents. Part i is written to &lt;out&gt;/&lt;indexName&gt;-i ("part-i" without -indexName); a part's folder
    /// appears under &lt;out&gt; only once it is written whole.
    /// </summary>
    public class MultiPassIndexSplitter
    {
        /// <summary>-out &lt;folder&gt; -num &lt;parts&gt; [-seq] [-indexName &lt;name&gt;] &lt;index folder&gt; ...</summary>
        public static void Main(string[] args)
        {
            string outDir = null;
            string indexName = "part";
            int numParts = -1;
            bool seq = false;
            List<IndexReader> inputs = new List<IndexReader>();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "-out": outDir = args[++i]; break;
                    case "-num": numParts = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                    case "-seq": seq = true; break;
                    case "-indexName": indexName = args[++i]; break;
                    default:
                        if (!System.IO.Directory.Exists(args[i]) || !DirectoryReader.IndexExists(FSDirectory.Open(args[i])))
                        {
                            Console.Error.WriteLine("Invalid input path - skipping: " + args[i]);
                            break;
                        }
                        inputs.Add(DirectoryReader.Open(FSDirectory.Open(args[i])));
                        break;
                }
            }
            if (outDir == null || numParts < 1 || inputs.Count == 0)
                throw new ArgumentException("Usage: MultiPassIndexSplitter -out <outputDir> -num <numParts> [-seq] [-indexName <name>] <inputIndex1> [<inputIndex2> ...]");

            using (IndexReader input = inputs.Count == 1 ? inputs[0] : new MultiReader(inputs.ToArray()))
                Split(input, numParts, seq, outDir, indexName);
        }

        private static void Split(IndexReader input, int numParts, bool seq, string outDir, string indexName)
        {
            string staging = outDir + ".parts";
            System.IO.Directory.CreateDirectory(outDir);
            int maxDoc = input.MaxDoc;
            int partLen = maxDoc / numParts;
            for (int part = 0; part < numParts; part++)
            {
                int start = part * partLen, end = part == numParts - 1 ? maxDoc : start + partLen;
                Func<int, bool> inPart = seq ? doc => doc >= start && doc < end : doc => doc % numParts == part;
                string name = indexName + "-" + part;
                string written = System.IO.Path.Combine(staging, name);
                if (System.IO.Directory.Exists(written))
                    System.IO.Directory.Delete(written, true);
                using (Directory directory = FSDirectory.Open(written))
                using (IndexWriter writer = new IndexWriter(directory, new IndexWriterConfig(LuceneVersion.LUCENE_48, null) { OpenMode = OpenMode.CREATE }))
                {
                    writer.AddIndexes(input.Leaves.Select(leaf => (IndexReader)new PartReader(leaf.AtomicReader, leaf.DocBase, inPart)).ToArray());
                }
                System.IO.Directory.Move(written, System.IO.Path.Combine(outDir, name));
            }
            System.IO.Directory.Delete(staging, true);
        }

        /// <summary>A segment's reader that shows only the part's documents as live.</summary>
        private sealed class PartReader : FilterAtomicReader
        {
            private readonly FixedBitSet _liveDocs;
            private readonly int _numDocs;

            public PartReader(AtomicReader input, int docBase, Func<int, bool> inPart) : base(input)
            {
                IBits live = input.LiveDocs;
                _liveDocs = new FixedBitSet(input.MaxDoc);
                for (int doc = 0; doc < input.MaxDoc; doc++)
                {
                    if ((live == null || live.Get(doc)) && inPart(docBase + doc))
                        _liveDocs.Set(doc);
                }
                _numDocs = _liveDocs.Cardinality;
            }

            public override IBits LiveDocs => _liveDocs;

            public override int NumDocs => _numDocs;
        }
    }
}

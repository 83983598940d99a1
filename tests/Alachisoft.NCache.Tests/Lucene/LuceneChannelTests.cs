using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Alachisoft.NCache.Module.Lucene.Formatter;
using Alachisoft.NCache.Module.Lucene.Helper;
using Lucene.Net.Index;
using Xunit;

namespace Alachisoft.NCache.Tests.Lucene
{
    /// <summary>
    /// The Lucene module's channel (010): its formatter carries call arguments, and its binders map
    /// type names between the plain Lucene.Net assembly and the distributed one.
    /// </summary>
    public class LuceneChannelTests
    {
        private static readonly string LuceneAssembly = typeof(Term).Assembly.FullName;
        private static readonly string DistributedAssembly = LuceneAssembly.Replace("Lucene.Net", "DistributedLucene.Net");

        [Fact]
        public void FormatterCarriesCallArgumentsBothWays()
        {
            var formatter = new LuceneFormatter("lucenechannel");
            var args = new object[] { "products", 3, new List<string> { "title", "body" }, new Hashtable { { "k", 1L } } };

            var back = (object[])formatter.Deserialize(formatter.Serialize(args));

            Assert.Equal("products", back[0]);
            Assert.Equal(3, back[1]);
            Assert.Equal(new List<string> { "title", "body" }, (List<string>)back[2]);
            Assert.Equal(1L, ((Hashtable)back[3])["k"]);
            Assert.Throws<NotSupportedException>(() => formatter.GetErrorResponse(new Exception("x")));
        }

        [Fact]
        public void DistributedNamesBindToPlainLuceneTypes()
        {
            var binder = new DistributedToActualBinder();

            Assert.Same(typeof(Term), binder.BindToType(DistributedAssembly, "Lucene.Net.Index.Term"));
            // A generic argument naming the distributed assembly is rewritten too.
            string listOfTerms = "System.Collections.Generic.List`1[[Lucene.Net.Index.Term, " + DistributedAssembly + "]]";
            Assert.Same(typeof(List<Term>), binder.BindToType(typeof(List<>).Assembly.FullName, listOfTerms));
            // Unknown names resolve to null rather than throwing, and are asked again next time.
            Assert.Null(binder.BindToType(DistributedAssembly, "Lucene.Net.Index.NoSuchType"));
        }

        [Fact]
        public void PlainNamesNeedTheDistributedAssembly()
        {
            var binder = new ActualToDistributedBinder();

            // Types outside Lucene.Net keep their assembly.
            Assert.Same(typeof(Hashtable), binder.BindToType(typeof(Hashtable).Assembly.FullName, typeof(Hashtable).FullName));
            // A plain Lucene.Net name is looked for in the distributed assembly, which only the
            // module's install provides.
            Assert.Throws<FileNotFoundException>(() => binder.BindToType(LuceneAssembly, "Lucene.Net.Index.Term"));
        }
    }
}

/*
 * Drives a Java write-through provider through the JNI bridge and checks what comes back into
 * .NET. The cases are a failure the Java code reports, a bridge item wrapped around a Java object,
 * numeric named tags under a culture that writes decimals with a comma, and an integer command
 * parameter of a database dependency. Each provider is created, has Init called before
 * WriteToDataSource, and is disposed by its using declaration. The shared fixture has already
 * compiled test.RejectingWriteThru and started the VM.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Alachisoft.NCache.JNIBridge.JavaWrappers;
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.DatasourceProviders;
using Alachisoft.NCache.Runtime.Dependencies;
using Xunit;

namespace Alachisoft.NCache.Tests.JNI
{
    /// <summary>
    /// Joining this collection makes xUnit build JavaProvidersFixture before these tests run, so
    /// the Java classes are compiled and the VM they call into is running.
    /// </summary>
    [Collection("Java VM")]
    public class JWriteThruProviderTests
    {
        [Fact]
        public void ExceptionInJavaResultBecomesTheResultsException()
        {
            using IWriteThruProvider provider = new JWriteThruProvider("test.RejectingWriteThru", "books");
            provider.Init(null, "books");
            var operation = new WriteOperation("isbn-9", new ProviderCacheItem("row-9") { Group = "books" }, WriteOperationType.Update, 2);

            OperationResult result = provider.WriteToDataSource(operation);

            Assert.Equal(OperationResult.Status.Failure, result.OperationStatus);
            // The Java side builds its message from "bad row ", the key and the item's value, so
            // key isbn-9 and value row-9 give this text, led by the Java exception's class name.
            Assert.Equal("java.lang.IllegalArgumentException: bad row isbn-9 row-9", result.Exception.Message);
            Assert.Equal("isbn-9", result.Operation.Key);
            Assert.Equal(WriteOperationType.Update, result.Operation.OperationType);
            // The retry count 2 and the group set in C# must survive the round trip through the
            // Java operation that the result carries back.
            Assert.Equal(2, result.Operation.RetryCount);
            Assert.Equal("books", result.Operation.ProviderItem.Group);
        }

        [Fact]
        public void BridgeItemWrapsTheJavaItemItIsGiven()
        {
            // Builds the Java item straight from a static factory whose JNI signature takes a key,
            // a value and two int arguments (here 1 and 2), so the wrapper is tested without any
            // provider call.
            JObject javaItem = JClass.ForName("com/alachisoft/ncache/utility/bridge/BridgeUtil")
                .GetStaticMethod("getBridgeProviderItem", "(Ljava/lang/String;Ljava/lang/Object;II)Lcom/alachisoft/ncache/runtime/bridge/ProviderBridgeItem;")
                .CallObject(null, "isbn-3", "row-3", 1, 2);

            var item = new Alachisoft.NCache.JNIBridge.JavaWrappers.Bridge.JProviderBridgeItem(javaItem);

            // Calling getKey through the Java class on the wrapper reads back "isbn-3" only if the
            // wrapper holds the same Java object it was given.
            Assert.Equal("isbn-3", JUTFString.toString(JClass.ForName("com/alachisoft/ncache/runtime/bridge/ProviderBridgeItem").GetMethod("getKey", "()Ljava/lang/Object;").CallObject(item)));
        }

        [Fact]
        public void NamedTagNumbersKeepTheirValueUnderACommaCulture()
        {
            using IWriteThruProvider provider = new JWriteThruProvider("test.RejectingWriteThru", "books");
            provider.Init(null, "books");
            var item = new ProviderCacheItem("row-7") { NamedTags = new NamedTagsDictionary() };
            item.NamedTags.Add("price", 12.5m);
            item.NamedTags.Add("weight", 0.25);
            CultureInfo culture = CultureInfo.CurrentCulture;
            // de-DE writes 12.5 as "12,5", yet the decimal and double tags must come back with
            // their exact values and types. The previous culture is restored in finally so later
            // tests keep it.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                OperationResult result = provider.WriteToDataSource(new WriteOperation("isbn-7", item, WriteOperationType.Add, 0));

                var tags = new Hashtable();
                foreach (DictionaryEntry tag in result.Operation.ProviderItem.NamedTags)
                    tags[tag.Key] = tag.Value;
                Assert.Equal(12.5m, tags["price"]);
                Assert.Equal(0.25, tags["weight"]);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void OracleDependencyParameterValueReachesJava()
        {
            using IWriteThruProvider provider = new JWriteThruProvider("test.RejectingWriteThru", "books");
            provider.Init(null, "books");
            var parameters = new Dictionary<string, OracleCmdParams> { [":id"] = new OracleCmdParams { Type = OracleCmdParamsType.Int32, Value = 5 } };
            var item = new ProviderCacheItem("row-5") { Dependency = new OracleCacheDependency("conn", "select id from books where id = :id", OracleCommandType.Text, parameters) };

            OperationResult result = provider.WriteToDataSource(new WriteOperation("isbn-5", item, WriteOperationType.Add, 0));

            // The int 5 goes in as the parameter's value and is read back as the string "5" from
            // the dependency that the Java side returned.
            Assert.Equal("5", ((OracleCacheDependency)result.Operation.ProviderItem.Dependency).CommandParams[":id"].Value);
        }
    }
}

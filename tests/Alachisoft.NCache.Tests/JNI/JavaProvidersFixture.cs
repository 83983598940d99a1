/*
 * Builds the Java side the JNI tests need. Construction writes two Java sources to a fresh
 * temporary folder and compiles them with javac against the one jar in the output's java folder.
 * It then starts the process's Java VM with that jar and the compiled classes on its class path.
 * Through the "Java VM" collection definition, xUnit creates one instance and shares it with every
 * test class in that collection, so compiling and starting the VM happen once per run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Alachisoft.NCache.JNIBridge.Net;
using Xunit;

namespace Alachisoft.NCache.Tests.JNI
{
    /// <summary>
    /// Compiles the test's Java providers with javac against the bridge's Java runtime jar and
    /// starts the process's Java VM with both on its class path.
    /// </summary>
    public class JavaProvidersFixture
    {
        /// <summary>
        /// Java source of test.CatalogReadThru. init builds a prefix from the "prefix" parameter
        /// and the cache id, so key k loads as prefix + cacheId + ":" + k. "boom" throws, keys
        /// starting with "gone" give null and are left out of the bulk map, "empty" gives a null
        /// value and "stock" a Long 42. Each item returned gets group books, high priority, tag
        /// "new" and an absolute expiration. The nested Offline class throws from its constructor,
        /// so creating it always fails.
        /// </summary>
        private const string Providers = """
            package test;

            import com.alachisoft.ncache.runtime.CacheItemPriority;
            import com.alachisoft.ncache.runtime.caching.Tag;
            import com.alachisoft.ncache.runtime.caching.expiration.*;
            import com.alachisoft.ncache.runtime.datasourceprovider.*;
            import com.alachisoft.ncache.runtime.util.TimeSpan;
            import java.util.*;

            public class CatalogReadThru {
                private String prefix;

                public void init(Map<String, String> parameters, String cacheId) { prefix = parameters.get("prefix") + cacheId + ":"; }

                public ProviderCacheItem loadFromSource(String key) {
                    if (key.equals("boom")) throw new IllegalStateException("source down");
                    if (key.startsWith("gone")) return null;
                    ProviderCacheItem item = new ProviderCacheItem(key.startsWith("empty") ? null : key.startsWith("stock") ? (Object) 42L : prefix + key);
                    item.setGroup("books");
                    item.setItemPriority(CacheItemPriority.High);
                    item.setTags(new ArrayList<>(List.of(new Tag("new"))));
                    item.setExpiration(new Expiration(ExpirationType.Absolute, new TimeSpan(100_000_000L)));
                    return item;
                }

                public Map<String, ProviderCacheItem> loadFromSource(Collection<String> keys) {
                    Map<String, ProviderCacheItem> items = new HashMap<>();
                    for (String key : keys) {
                        ProviderCacheItem item = loadFromSource(key);
                        if (item != null) items.put(key, item);
                    }
                    return items;
                }

                public ProviderDataStructureItem loadDataStructureFromSource(String key, DistributedDataStructureType type) { return null; }

                public void close() { }

                public static class Offline extends CatalogReadThru {
                    public Offline() { throw new IllegalStateException("source unreachable"); }
                }
            }
            """;

        /// <summary>
        /// Java source of test.RejectingWriteThru. The single-operation writeToDataSource returns a
        /// Failure result whose IllegalArgumentException message joins "bad row", the key and the
        /// item's value; the bulk and data-structure writes return null.
        /// </summary>
        private const string WriteThru = """
            package test;

            import com.alachisoft.ncache.runtime.datasourceprovider.*;
            import java.util.*;

            public class RejectingWriteThru {
                public void init(Map<String, String> parameters, String cacheId) { }

                public OperationResult writeToDataSource(WriteOperation operation) {
                    return new OperationResult(operation, OperationResult.Status.Failure,
                        new IllegalArgumentException("bad row " + operation.getKey() + " " + operation.getProviderItem().getValue()));
                }

                public Collection<OperationResult> writeToDataSource(Collection<WriteOperation> operations) { return null; }

                public Collection<OperationResult> writeDataStructureToDataSource(Collection<DataStructureWriteOperation> operations) { return null; }

                public void close() { }
            }
            """;

        public JavaProvidersFixture()
        {
            // Single throws unless exactly one jar sits in the output's java folder, so a missing
            // or second runtime jar fails the fixture here.
            string runtimeJar = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "java"), "*.jar").Single();
            // A new GUID-named folder per run keeps classes compiled by an earlier run off the
            // class path. The "test" subfolder matches the sources' package, which javac's -d
            // output mirrors.
            string dir = Path.Combine(Path.GetTempPath(), "jni-providers-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "test"));
            File.WriteAllText(Path.Combine(dir, "test", "CatalogReadThru.java"), Providers);
            File.WriteAllText(Path.Combine(dir, "test", "RejectingWriteThru.java"), WriteThru);

            string javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
            // javac comes from JAVA_HOME's bin folder when that variable is set, otherwise from
            // PATH. Only standard error is redirected, and it is read to the end before
            // WaitForExit so javac can't block on a full pipe.
            var javac = Process.Start(new ProcessStartInfo(string.IsNullOrEmpty(javaHome) ? "javac" : Path.Combine(javaHome, "bin", "javac"),
                $"-cp \"{runtimeJar}\" -d \"{dir}\" \"{Path.Combine(dir, "test", "CatalogReadThru.java")}\" \"{Path.Combine(dir, "test", "RejectingWriteThru.java")}\"")
            { RedirectStandardError = true });
            string errors = javac.StandardError.ReadToEnd();
            javac.WaitForExit();
            // A failed compile fails the fixture, and with it every test in the collection, with
            // javac's errors as the message.
            Assert.True(javac.ExitCode == 0, errors);

            // The ':' class-path separator is the Unix form. -Xrs reduces the VM's use of
            // operating-system signals. JNI allows one VM per process, which is why the start
            // lives in a shared collection fixture.
            JVMProvider.InitalizeJavaVM(new[] { "-Djava.class.path=" + runtimeJar + ":" + dir, "-Xrs" });
        }
    }

    /// <summary>
    /// Binds the name used by [Collection("Java VM")] to this fixture, so xUnit creates
    /// JavaProvidersFixture once and hands it to all test classes in that collection.
    /// </summary>
    [CollectionDefinition("Java VM")]
    public class JavaVmCollection : ICollectionFixture<JavaProvidersFixture>
    {
    }
}

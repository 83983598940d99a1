/*
 * Uploads built assemblies and jars to TreeHelper as form files and checks the tree it returns: a
 * single root whose children are namespaces or packages, whose children are classes, whose
 * children are fields. The .NET tests upload this test assembly and look for UploadedType in it.
 * The Java test compiles a one-class jar with javac and jar in a temporary folder, then deletes
 * the folder. Each test passes its own string as the second argument to ExtractFiles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.Utility;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace Alachisoft.NCache.Tests.PremiseProvider
{
    /// <summary>A class of this assembly for the type tree to find, with fields of its own.</summary>
    public class UploadedType
    {
        /// <summary>
        /// A private field beside a public one: the tree test expects both listed, so fields are
        /// read whatever their visibility.
        /// </summary>
        private int count;
        public string name;
    }

    /// <summary>The web back end's type tree over uploaded .NET assemblies and Java jars.</summary>
    public class TypeTreeTests
    {
        /// <summary>
        /// Wraps a file on disk as an uploaded form file under the form field "files", using only
        /// the file name as the upload's name.
        /// </summary>
        private static IFormFile Upload(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            return new FormFile(new MemoryStream(bytes), 0, bytes.Length, "files", Path.GetFileName(path));
        }

        [Fact]
        public void AnUploadedAssemblyIsListedByNamespaceWithItsClassesAndTheirFields()
        {
            List<TreeObject> tree = new TreeHelper().ExtractFiles(new List<IFormFile> { Upload(typeof(UploadedType).Assembly.Location) }, "typeTreeNet");

            // Single requires exactly one root; below it the namespace is picked out by its text.
            TreeObject space = Assert.Single(tree).children.Single(n => n.text == typeof(UploadedType).Namespace);
            TreeObject type = space.children.Single(n => n.text == typeof(UploadedType).FullName);
            // Sorting makes the check independent of the order in which the tree lists fields.
            Assert.Equal(new[] { "count", "name" }, type.children.Select(f => f.text).OrderBy(t => t));
        }

        /// <summary>A .NET class picked as a type argument (T) is listed without its fields.</summary>
        [Fact]
        public void AClassPickedAsATypeArgumentIsListedWithoutItsFields()
        {
            var helper = new TreeHelper();
            // The returned tree is ignored; the call is needed so the helper has read the assembly
            // before the class is looked up below.
            helper.ExtractFiles(new List<IFormFile> { Upload(typeof(UploadedType).Assembly.Location) }, "typeTreeNetTypeArgument");

            // The class is keyed by its full name with "net" as its platform; with true passed,
            // the single entry returned is expected to carry no field children.
            TreeObject type = Assert.Single(helper.GetFieldForCompactTypes(new Dictionary<string, string> { { typeof(UploadedType).FullName, "net" } }, true));

            Assert.Equal(typeof(UploadedType).FullName, type.text);
            Assert.Empty(type.children);
        }

        [Fact]
        public void AnUploadedJarIsListedByPackageAndItsFieldsKeepTheirJavaTypes()
        {
            // A unique folder per run, so repeated or parallel runs cannot collide.
            string dir = Path.Combine(Path.GetTempPath(), "ncache-jar-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "shop"));
            try
            {
                // An int, a String and a long array, to show that field types keep their Java
                // names, including java.lang.String and array brackets.
                File.WriteAllText(Path.Combine(dir, "shop", "Product.java"), "package shop; public class Product { int count; String name; long[] prices; }");
                // Needs javac and jar on the PATH; Run fails the test with the tool's error output
                // when either exits non-zero.
                Run(dir, "javac", "shop/Product.java");
                Run(dir, "jar", "cf products.jar shop/Product.class");
                var helper = new TreeHelper();

                List<TreeObject> tree = helper.ExtractFiles(new List<IFormFile> { Upload(Path.Combine(dir, "products.jar")) }, "typeTreeJava");

                // Root, then the shop package, then its one class.
                Assert.Equal("shop.Product", Assert.Single(Assert.Single(Assert.Single(tree).children, n => n.text == "shop").children).text);
                // JavaTypes maps the class name to its fields, each rendered as name and Java
                // type, expected in declaration order.
                Assert.Equal(new[] { "count int", "name java.lang.String", "prices long[]" },
                    helper.JavaTypes["shop.Product"].Select(f => f.GetName() + " " + f.GetType()));
            }
            finally
            {
                // The recursive delete removes the source, class file and jar even when an
                // assertion failed.
                Directory.Delete(dir, true);
            }
        }

        private static void Run(string dir, string tool, string arguments)
        {
            using Process process = Process.Start(new ProcessStartInfo(tool, arguments) { WorkingDirectory = dir, RedirectStandardError = true });
            // Standard error is read to its end before waiting, so a tool writing much error
            // output cannot stall on a full pipe while the test waits for it.
            string errors = process.StandardError.ReadToEnd();
            process.WaitForExit();
            // The captured error text becomes the failure message.
            Assert.True(process.ExitCode == 0, errors);
        }
    }
}

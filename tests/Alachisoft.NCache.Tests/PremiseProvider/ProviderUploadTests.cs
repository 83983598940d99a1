using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Alachisoft.NCache.PremiseProvider.Utility;
using Microsoft.AspNetCore.Http;
using Xunit;
using TypeInfo = Alachisoft.NCache.Common.AssemblyBrowser.TypeInfo;

namespace Alachisoft.NCache.Tests.PremiseProvider
{
    /// <summary>A provider uploaded to the web manager is read for the classes that implement the provider's interface.</summary>
    public class ProviderUploadTests
    {
        private static IFormFile Upload(string fileName, byte[] content)
        {
            return new FormFile(new MemoryStream(content), 0, content.Length, "file", fileName);
        }

        [Fact]
        public void AnUploadedAssemblyListsItsReadThruProviders()
        {
            byte[] assembly = File.ReadAllBytes(typeof(ProviderUploadTests).Assembly.Location);

            var found = Helper.ExtractFile(Upload("Alachisoft.NCache.Tests.dll", assembly), "IReadThruProvider", "upload-" + Guid.NewGuid().ToString("N"));

            Assert.StartsWith("Alachisoft.NCache.Tests,", found.Key);
            Assert.Contains(typeof(Alachisoft.NCache.Tests.ReadThru.CatalogSource).FullName, found.Value);
            Assert.DoesNotContain(typeof(ProviderUploadTests).FullName, found.Value);
        }

        /// <summary>This installation is a .NET one: a Java archive is refused, whatever it holds.</summary>
        [Fact]
        public void AJavaArchiveIsRefusedOnANetInstallation()
        {
            var error = Assert.Throws<Exception>(() => Helper.ExtractFile(Upload("providers.jar", new byte[] { 0x50, 0x4B, 5, 6 }), "IReadThruProvider", "upload-" + Guid.NewGuid().ToString("N")));

            Assert.Contains("only accepts DLL files", error.Message);
        }

        /// <summary>Two requests keep and read the type info of one upload at the same time; each reads back what was kept.</summary>
        [Fact]
        public void TypeInfoKeptAndReadByTwoRequestsAtOnceIsReadBack()
        {
            string id = "upload-" + Guid.NewGuid().ToString("N");
            var types = new Dictionary<string, TypeInfo>();
            void Request()
            {
                for (int i = 0; i < 100000; i++)
                {
                    Helper.AddCacheObject(id, types);
                    Assert.Same(types, Helper.GetTypeInfo(id));
                }
            }

            Task.WaitAll(Task.Run(Request), Task.Run(Request));
        }
    }
}

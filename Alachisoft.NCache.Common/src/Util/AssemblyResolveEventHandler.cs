using System;
using System.IO;
using System.Reflection;

namespace Alachisoft.NCache.Common.Util
{
    /// <summary>Resolves assemblies the runtime cannot find beside the program from the install folder's bin and lib folders.</summary>
    public static class AssemblyResolveEventHandler
    {
        public static Assembly DeployAssemblyHandler(object sender, ResolveEventArgs args)
        {
            string fileName = new AssemblyName(args.Name).Name + ".dll";
            foreach (string folder in new[] { "bin", "lib" })
            {
                string path = Path.Combine(AppUtil.InstallDir, folder, fileName);
                if (File.Exists(path))
                    return Assembly.LoadFrom(path);
            }
            return null;
        }
    }
}

using System;
using System.Linq;
using System.Windows.Forms;

using System.Reflection;
using Alachisoft.NCache.Common.Util;
using System.Runtime.InteropServices;
using System.IO;
using Alachisoft.NCache.NActivateCommon;

namespace NActivateWizard
{
    /// <summary>
    /// Main class for the activation wizard
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Main entry point in application
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Registered before any other work, so later loads of dependent assemblies that normal
            // probing cannot find go through this handler.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolveEventHandler.DeployAssemblyHandler);

            if (!Common.IsAdmin())
            {
                // No form exists yet, so the box has no owner and the tool exits before any window
                // opens.
                UIShell.ErrorBox(null, "You do not have sufficient privileges to execute this tool.\n Please run with administrative rights.");
                return;
            }

            // Both calls must come before the first window is created, so they stay ahead of
            // Application.Run.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ActivationWizardForm());
        }

        /// <summary>
        /// The method assembly from probing path
        /// </summary>
        /// <param name="sender">Subscriber </param>
        /// <param name="args">Resolve event arguments containing the assembly information</param>
        /// <returns></returns>
        static public System.Reflection.Assembly GetAssembly(object sender, ResolveEventArgs args)
        {
            // Looks for "<name>.dll" in a "service" folder beside the executable's folder, e.g. an
            // exe in X\bin resolves from X\service.
            try
            {
                string path = "";
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    path = Path.Combine(Directory.GetParent(Assembly.GetExecutingAssembly().Location).Parent.FullName, "service");
                }
                return Assembly.LoadFrom(Path.Combine(path, new AssemblyName(args.Name).Name + ".dll"));
            }
            catch
            {
                // Returning null lets the runtime report the load failure as usual.
                return null; // fall to fusion default loader
            }
        }
    }
}

using System;
using System.Diagnostics;

namespace NActivateWizard.Util
{
    public static class WizardUtil
    {
        /// <summary>
        /// Opens the address in the user's default browser; when none can be started the address is
        /// shown instead, so it can be opened by hand.
        /// </summary>
        public static void OpenBrowser(string url)
        {
            try
            {
                Process.Start(url);
            }
            catch (Exception)
            {
                UIShell.InformationBox(null, "Please open " + url + " in your browser.");
            }
        }
    }
}

/*
 * Shows modal message boxes under one fixed caption, each helper choosing the buttons and icon,
 * and returns true from the two yes/no helpers only when the user answers Yes.
 */
using System.Windows.Forms;


namespace NActivateWizard
{
    class UIShell
    {
        public static void ErrorBox(IWin32Window owner, string text) {
            MessageBox.Show(owner, text, "NCache License Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void InformationBox(IWin32Window owner, string text) {
            MessageBox.Show(owner, text, "NCache License Manager", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Closing the box without choosing Yes returns false.
        /// </summary>
        public static bool QuestionBox(IWin32Window owner, string text) {
            return (MessageBox.Show(owner, text, "NCache License Manager", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes);
        }

        public static bool WarningBox(IWin32Window owner, string text) {
            return (MessageBox.Show(owner, text, "NCache License Manager", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes);
        }

    }
}

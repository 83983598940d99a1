/*
 * Base class for wizard pages. It keeps a controls-status value and lets subscribers hear about
 * status changes and page-move requests through two events. It also offers virtual hooks that
 * derived pages override to load, validate and read back their entries and to set focus.
 */
using System;
using NActivateWizard.NetCore.Model;
using NActivateWizard.Model;
using System.Windows.Forms;
using System.Drawing;

namespace NActivateWizard.Pages
{
    public class WizardUserControlBase : UserControl
    {
        /// <summary>
        /// Starts at DEFAULT_STATUS. The setter raises no event, so subscribers learn of a change
        /// only through InvokeControlStatusEvent.
        /// </summary>
        protected WizardControlsStatus _controlsStatus = WizardControlsStatus.DEFAULT_STATUS;
        public virtual WizardControlsStatus ControlsStatus
        {
            get 
            {
                return _controlsStatus;
            }
            set
            {
                _controlsStatus = value;
            }
        }

        public event ControlsStatusChanged ControlsStatusChanged;
        public event MoveToPage GoToPage;

        public virtual void InvokeControlStatusEvent(WizardControlsStatus status)
        {
            ControlsStatusChanged?.Invoke(status);
        }
        public virtual void InitializePage(WizardEntries wizardEntry)
		{

		}
        public virtual bool Validate()
        {
            return true;
        }

        public virtual void ExtractWizardEntries(WizardEntries wizardEntry)
        {
            // Derived pages must override this, because calling the base version always throws.
            throw new Exception("please populate this page entries");
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // WizardUserControlBase
            // 
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.Name = "WizardUserControlBase";
            this.ResumeLayout(false);

        }

        public virtual void InvokeGoToPage(Page page, bool adjustPageFocus = false)
		{
			// With no subscribers, the null-conditional call does nothing, so the page stays put.
			GoToPage?.Invoke(page, adjustPageFocus);
        }

        public virtual void AdjustFocus()
        { }
    }
}

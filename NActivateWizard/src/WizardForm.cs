/*
 * Hosts the wizard pages inside pnlBody and drives navigation between them with the Back, Next,
 * Cancel and Finish buttons. Next asks the current page to validate and copy its input into the
 * shared Model.WizardEntries.Instance, then picks the following page from CurrentPage and the
 * choices stored there. Pages are created once, cached by Page value and reinitialized from the
 * shared entries each time they are shown, so earlier input survives going back and forth. A stack
 * records the visited pages so Back and page-requested jumps can walk the same path in reverse.
 * Each page reports which buttons should be enabled, through its ControlsStatus when shown and
 * through an event while it is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;
using System.Resources;

namespace NActivateWizard
{
    /// <summary>
    /// This is host form for wizard forms and manages all wizard pages operations
    /// </summary>
    internal partial class WizardForm : UserControl
    {
        #region	--Fields--

        /// <summary>
        /// The first page shown, created directly rather than through CreatePage, so it is neither
        /// cached in _pagesTable nor pushed on the stack.
        /// </summary>
        private Pages.WizardUserControlBase _currentPanel = new Pages.ActivateYourCopyPage();
        /// <summary>
        /// Cache of created pages, one per Page value, so returning to a page reuses the same
        /// control and its input.
        /// </summary>
        private IDictionary<Page, Pages.WizardUserControlBase> _pagesTable = new Dictionary<Page, Pages.WizardUserControlBase>();
        /// <summary>
        /// Pages reached with Next, top being the page now shown; the first page is not on it.
        /// </summary>
        private Stack<Page> _sequenceTable = new Stack<Page>();

        #endregion

        #region	--Constructor--

        /// <summary>
        /// Initializes instance of form class
        /// </summary>
        public WizardForm()
        {
            // InitializeComponent must run first because it creates pnlBody and the buttons used
            // below.
            this.InitializeComponent();
            this.pnlBody.Controls.Add(_currentPanel);
            // Starts with INITIAL_STATUS and applies it to the buttons at once.
            _currentPanel.ControlsStatus = NetCore.Model.WizardControlsStatus.INITIAL_STATUS;
            UpdateControlsStatus(_currentPanel.ControlsStatus);
        }

        #endregion

        #region	--Properties--

        /// <summary>
        /// Give outside code access to the wizard buttons.
        /// </summary>
        public Button GetNextButton
        {
            get { return NextButton; }
        }
        public Button GetBackButton
        {
            get { return BackButton; }
        }
        public Button GetCancelButton
        {
            get { return CancelButton; }
        }
        #endregion

        #region	--Methods--

        /// <summary>
        /// It pushes the page on top of stack
        /// </summary>
        /// <param name="pageType">Page Type</param>
        private void PushPageToStack(Page pageType)
        {
            // Called after the page has been shown, so the top of the stack is always the current
            // page.
            _sequenceTable.Push(pageType);
        }

        /// <summary>
        /// It pops the page from stack and sets the state accordingly
        /// </summary>
        private Page PopPageFromStack()
        {
            // Removes the current page; Pop throws InvalidOperationException if the stack is
            // already empty.
            _sequenceTable.Pop();
            if (_sequenceTable.Count > 0)
            {
                // Example: stack LicensingPage then LicensingKeyPage, pop removes LicensingKeyPage
                // and LicensingPage is returned.
                return _sequenceTable.Peek();
            }

            // With nothing left, the start page is the one to go back to.
            return Page.ActivateYourCopyPage;
        }

        /// <summary>
        /// This method updates the state of the form controls
        /// </summary>
        /// <param name="wizardControlsStatus">State of the controls</param>
        private void UpdateControlsStatus(NetCore.Model.WizardControlsStatus wizardControlsStatus)
        {
            // Each button is enabled only when its status is ControlStatus.Enabled; any other
            // value disables it.
            if (wizardControlsStatus.BackButton == NetCore.Model.ControlStatus.Enabled)
            {
                this.BackButton.Enabled = true;
            }
            else
            {
                this.BackButton.Enabled = false;
            }

            if (wizardControlsStatus.NextButton == NetCore.Model.ControlStatus.Enabled)
            {
                this.NextButton.Enabled = true;
            }
            else
            {
                this.NextButton.Enabled = false;
            }

            if (wizardControlsStatus.CancelButton == NetCore.Model.ControlStatus.Enabled)
            {
                this.CancelButton.Enabled = true;
            }
            else
            {
                this.CancelButton.Enabled = false;
            }

            if (wizardControlsStatus.FinishButton == NetCore.Model.ControlStatus.Enabled)
            {
                this.FinishButton.Enabled = true;
            }
            else
            {
                this.FinishButton.Enabled = false;
            }
        }

        /// <summary>
        /// Handler for a page's GoToPage event: jumps back to an earlier page by repeating Back
        /// steps, so the stack and CurrentPage stay in step.
        /// </summary>
        private void GoToPage(Page page, bool adjustPageFocus)
        {
            // Only pages on the stack can be reached; any other request, including the start page
            // which is never pushed, does nothing.
            if(_sequenceTable.Contains(page))
            {
                // Each MoveToPreviousePage pops one page and sets CurrentPage, so the loop ends
                // once the requested page is on top.
                while(Model.WizardEntries.Instance.CurrentPage != page)
                {
                    MoveToPreviousePage();
                }

                // MoveToPreviousePage does not move focus itself, so it is done once after the
                // last step.
                AdjustFocus();

                if(adjustPageFocus)
                    _currentPanel.AdjustFocus();
            }
        }
        #endregion

        #region	--Pages section--

        /// <summary>
        /// It creates the page based on the type provided
        /// </summary>
        /// <param name="pageType">Page Type</param>
        /// <returns>WizardUserControlBase object based on its type</returns>
        private Pages.WizardUserControlBase GetOrCreatePage(Page pageType)
        {
            // Cached pages are reused so the values the user entered stay in their controls.
            Pages.WizardUserControlBase page = this.GetPage(pageType);
            
            if (page == null)
            {
                page = this.CreatePage(pageType);
            }
            
            // Runs on every show, new or cached, so the page reflects the current shared entries.
            page.InitializePage(Model.WizardEntries.Instance);
            // Buttons are set from the shown page's own status, replacing whatever the previous
            // page left.
            this.UpdateControlsStatus(page.ControlsStatus);

            return page;
        }

        /// <summary>
        /// It creates the page based on the type provided
        /// </summary>
        /// <param name="pageType">Page Type</param>
        /// <returns>WizardUserControlBase object based on its type</returns>
        private Pages.WizardUserControlBase CreatePage(Page pageType)
        {
            // Called only when no page is cached, so the switch always creates the control.
            Pages.WizardUserControlBase page = this.GetPage(pageType);
            switch (pageType)
            {
                case Page.ActivateNowPage:
                    page = new Pages.Activation.ActivatenowPage();
                    break;
                case Page.ManualActivationChoice:
                    page = new Pages.Activation.ManualActivation.ManualActivationChoice();
                    break;
                case Page.ProceedWithActivation:
                    page = new Pages.Activation.ProceedWithActivation();
                    break;
                case Page.CopyTheContentManual:
                    page = new NetCore.Pages.Activation.ManualActivation.CopyTheContent();
                    break;
                case Page.LicensingKeyPage:
                    page = new Pages.Activation.LicenseKeysPage();
                    break;
                case Page.LicensingPage:
                    page = new Pages.Activation.LicensingPage();
                    break;
                case Page.SelectActivationPage:
                    page = new Pages.Activation.PageSelectActivation();
                    break;
                case Page.ActivateYourCopyPage:
                    page = new Pages.ActivateYourCopyPage();
                    break;
                case Page.UserInfoPage:
                    page = new Pages.Activation.UserInfoPage();
                    break;
                case Page.ExtendEvaluationPage:
                    page = new Pages.Activation.ExtendEvaluationPage();
                    break;
                case Page.DeactivationCodePage:
                    page = new Pages.Activation.DeactivationCodePage();
                    break;
                case Page.SelectExtensionType:
                    page = new Pages.Extension.SelectExtensionTypePage();
                    break;
                case Page.SelectDeactivationType:
                    page = new Pages.Deactivation.SelectDeactivationTypePage();
                    break;
                case Page.DeactivateOnline:
                    page = new Pages.Activation.Deactivation.OnlineDeactivation();
                    break;
                case Page.DeactivateManual:
                    page = new Pages.Deactivation.ManualDeactivatePage();
                    break;
            }

            //GetControlsStatus event handler
            page.ControlsStatusChanged += new NetCore.Model.ControlsStatusChanged(UpdateControlsStatus);
            //Handler for go to page
            page.GoToPage += new NetCore.Model.MoveToPage(GoToPage);
            //Add page in the list
            _pagesTable.Add(pageType, page);
            // The page is wired before it is returned: ControlsStatusChanged lets it change the
            // buttons while open, GoToPage lets it jump back, and the cache entry makes later
            // calls reuse it; Dictionary.Add would throw on a second add for the same Page.
            return page;
        }

        /// <summary>
        /// It returns the WizardUserControlBase object based on the given type if present, otherwise returns null
        /// </summary>
        /// <param name="pageType">Page Type</param>
        /// <returns>WizardUserControlBase object if found otherwise null</returns>
        private Pages.WizardUserControlBase GetPage(Page pageType)
        {
            // Returns null when the page was never created.
            if (_pagesTable.ContainsKey(pageType))
            {
                return _pagesTable[pageType];
            }

            return null;
        }

        #endregion

        #region	--Events--

        /// <summary>
        /// Event handler for Cancel button 
        /// </summary>
        /// <param name="sender">Reference for event sender</param>
        /// <param name="e">Event arguments object containing event specific data</param>
        private void CancelButton_Click(object sender, EventArgs e)
        {
            // Ends the whole process with exit code 0 at once, without closing the form first.
            Environment.Exit(0);
        }

        /// <summary>
        /// It shows passed next page and dismiss the current page
        /// </summary>
        /// <param name="nextPage">Next Page</param>
        private void MoveToNextPage(Page? nextPage)
        {
            // A null page means no move, for example on the deactivation pages or when the manual
            // deactivation warning is declined.
            if (!nextPage.HasValue)
            {
                return;
            }

            // CurrentPage is set before creating the page, and NextButton_Click later routes on
            // it.
            Model.WizardEntries.Instance.CurrentPage = nextPage.Value;
            this.pnlBody.Controls.Remove(_currentPanel);
            _currentPanel = GetOrCreatePage(nextPage.Value);
            this.pnlBody.Controls.Add(_currentPanel);
            AdjustFocus();
            // Pushed only after the page is shown, keeping the top of the stack equal to the page
            // displayed.
            this.PushPageToStack(nextPage.Value);
        }

        private void AdjustFocus()
        {
            //Setting focus on global panels
            this.pnlMain.Focus();
            // Focusing the outer panels first makes the final focus land inside the newly shown
            // page.
            pnlBody.Focus();

            //Setting focus on current panel
            this._currentPanel.Focus();
        }

        /// <summary>
        /// It shows previous page and dismiss the current page
        /// </summary>
        private void MoveToPreviousePage()
        {
            // Pops the current page and gets the one beneath it, or the start page when none
            // remain.
            Page pageToLoad = this.PopPageFromStack();
            Model.WizardEntries.Instance.CurrentPage = pageToLoad;

            this.pnlBody.Controls.Remove(_currentPanel);
            _currentPanel = GetOrCreatePage(pageToLoad);
            this.pnlBody.Controls.Add(_currentPanel);
        }

        /// <summary>
        /// Event handler for Next button 
        /// </summary>
        /// <param name="sender">Reference for event sender</param>
        /// <param name="e">Event arguments object containing event specific data</param>
        private void NextButton_Click(object sender, EventArgs e)
        {
            try
            {
                // A page that fails its own check blocks moving on; its entries are not extracted.
                if (!_currentPanel.Validate())
                    return;

                Page? nextPage = null;
                
                // The page's input is copied into the shared entries before routing, because the
                // choices read below come from there.
                _currentPanel.ExtractWizardEntries(NActivateWizard.Model.WizardEntries.Instance);

                switch (NActivateWizard.Model.WizardEntries.Instance.CurrentPage)
                {
                    case Page.ActivateYourCopyPage:
                        // Example: choosing Extend on the first page leads to
                        // ExtendEvaluationPage, Deactivate to DeactivationCodePage, anything else
                        // to LicensingPage.
                        if (NActivateWizard.Model.WizardEntries.Instance.ActivateYourCopyChoice == Model.Enum.ActivationType.Extend)
                        {
                            nextPage = Page.ExtendEvaluationPage;
                        }
                        else if (NActivateWizard.Model.WizardEntries.Instance.ActivateYourCopyChoice == Model.Enum.ActivationType.Deactivate)
                        {
                            nextPage = Page.DeactivationCodePage;
                        }
                        else
                        {
                            nextPage = Page.LicensingPage;
                        }
                        break;
                    case Page.DeactivationCodePage:
                        nextPage = Page.SelectDeactivationType;
                        break;
                    case Page.SelectDeactivationType:
                        // Manual mode leads to DeactivateManual, otherwise to DeactivateOnline.
                        nextPage = Model.WizardEntries.Instance.ActivationModel == Model.Enum.ActivationModel.Manual ? Page.DeactivateManual : Page.DeactivateOnline;
                        if (nextPage == Page.DeactivateManual)
                        {
                            // Manual deactivation goes ahead only if the user answers Yes to the
                            // warning; answering No keeps the wizard on this page.
                            nextPage = null;
                            if (UIShell.WarningBox(this, "This action will deactivate NCache License on your machine.\n Do you want to continue?"))
                                nextPage = Page.DeactivateManual;
                        }
                        break;
                    case Page.LicensingPage:
                        nextPage = Page.LicensingKeyPage;
                        break;
                    case Page.SelectActivationPage:
                        // Manual mode continues with the manual choice page, otherwise with online
                        // activation.
                        nextPage = (Model.WizardEntries.Instance.ActivationModel == Model.Enum.ActivationModel.Manual) ? Page.ManualActivationChoice : Page.ActivateNowPage;
                        break;
                    case Page.ManualActivationChoice:
                        // Users who already have an authorization code skip copying the request
                        // content.
                        nextPage = Model.WizardEntries.Instance.HasAuthorizationCode ? Page.ProceedWithActivation : Page.CopyTheContentManual;
                        break;
                    case Page.CopyTheContentManual:
                        nextPage = Page.ProceedWithActivation;
                        break;
                    case Page.LicensingKeyPage:
                        nextPage = Page.UserInfoPage;
                        break;
                    case Page.UserInfoPage:
                        nextPage = Page.SelectActivationPage;
                        break;
                    
                    case Page.ExtendEvaluationPage:
                        nextPage = Page.SelectExtensionType;
                        break;
                    case Page.SelectExtensionType:
                        // Extension uses the same manual or online activation pages as activation.
                        nextPage = Model.WizardEntries.Instance.ActivationModel == Model.Enum.ActivationModel.Manual ? Page.ManualActivationChoice : Page.ActivateNowPage;
                        break;

                    // The deactivation pages are the last ones; nextPage stays null and Next does
                    // nothing.
                    case Page.DeactivateOnline:
                        break;
                    case Page.DeactivateManual:
                        break;
                }

                MoveToNextPage(nextPage);
            }
            catch (Exception ex)
            {
                // Any exception from validation, extraction or page creation is shown as an error
                // box instead of ending the program.
                UIShell.ErrorBox(this, ex.Message);
            }
        }

        /// <summary>
        /// Event handler for Back button 
        /// </summary>
        /// <param name="sender">Reference for event sender</param>
        /// <param name="e">Event arguments object containing event specific data</param>
        private void BackButton_Click(object sender, EventArgs e)
        {
            // Back only acts when the button is both visible and enabled.
            if (this.BackButton.Visible && this.BackButton.Enabled)
            {
                MoveToPreviousePage();
            }
        }

        /// <summary>
        /// Event handler for load
        /// </summary>
        /// <param name="sender">Reference for event sender</param>
        /// <param name="e">Event arguments object containing event specific data</param>
        private void WizardForm_Load(object sender, EventArgs e)
        {
            //Setting Form default & cancel button
            var form = this.FindForm();
            if (form != null)
            {
                // The host form exists only once this control is placed on it, so Enter and Esc
                // are mapped to Next and Cancel here rather than in the constructor.
                form.AcceptButton = this.NextButton;
                form.CancelButton = this.CancelButton;
            }

            // For a Developer edition license, shows a notice and disables Back, Next and Finish,
            // leaving only Cancel usable.
            if (Model.WizardEntries.Instance.ActivationData.LicenseProperties.Product.Edition.StartsWith("NC-DEV"))
            {
                UIShell.InformationBox(this, "NCache Developer edition does not require registration.");
                this.BackButton.Enabled = this.NextButton.Enabled = this.FinishButton.Enabled = false;

                return;
            }
        }

        /// <summary>
        /// Event handler for Finish button 
        /// </summary>
        /// <param name="sender">Reference for event sender</param>
        /// <param name="e">Event arguments object containing event specific data</param>
        private void FinishButton_Click(object sender, EventArgs e)
        {
            // Ends the process with exit code 0, the same as Cancel.
            Environment.Exit(0);
        }
        #endregion

    }
}

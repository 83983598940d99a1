using System;
using Alachisoft.NCache.Licensing.DOM;
using Alachisoft.NCache.NActivateCommon;
using NActivateWizard.Model.Enum;

namespace NActivateWizard.Model
{
    /// <summary>
    /// What the user has entered so far, shared by all pages, with the activation data of the
    /// product installed on this machine that the entries are written into.
    /// </summary>
    public class WizardEntries
    {
        private static WizardEntries _instance;

        public static WizardEntries Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new WizardEntries();
                return _instance;
            }
        }

        private WizardEntries()
        {
            // Without an installed product there is nothing to activate, so the wizard cannot start.
            ActivationData = ActData.CreateActivationData();
            if (ActivationData == null)
                throw new InvalidOperationException("Licensing:ActData.LoadRegistry: Product not found");
        }

        /// <summary>The page on screen; the wizard sets it before the page is shown.</summary>
        public Page CurrentPage { get; set; } = Page.ActivateYourCopyPage;

        public ActivationType ActivateYourCopyChoice { get; set; }

        /// <summary>Online or manual, as chosen on the last "select type" page.</summary>
        public ActivationModel ActivationModel { get; set; }

        /// <summary>On the manual path: the user already holds an authorization code, so no request URL is made.</summary>
        public bool HasAuthorizationCode { get; set; }

        public ActData ActivationData { get; private set; }

        public LicenseProperties LicenseProperties
        {
            get { return ActivationData.LicenseProperties; }
        }
    }
}

namespace NActivateWizard
{
    /// <summary>
    /// The wizard's pages; WizardForm creates one page object per value and keys its stack by it.
    /// </summary>
    public enum Page
    {
        ActivateYourCopyPage,
        LicensingPage,
        LicensingKeyPage,
        UserInfoPage,
        SelectActivationPage,
        ActivateNowPage,
        ManualActivationChoice,
        CopyTheContentManual,
        ProceedWithActivation,
        ExtendEvaluationPage,
        SelectExtensionType,
        DeactivationCodePage,
        SelectDeactivationType,
        DeactivateOnline,
        DeactivateManual
    }
}

namespace NationalInstruments.Config.MAX
{
    /// <summary>
    /// Buttons that can appear in a message box displayed by ExternalHostApp.ShowMessageBox.
    /// These values were copied from the LabVIEW 10 version of MessageBox.Buttons.
    /// </summary>
    public enum MaxMessageBoxButton
    {
        OK = 0,
        OKCancel = 1,
        AbortRetryIgnore = 2,
        YesNoCancel = 3,
        YesNo = 4,
        RetryCancel = 5,
        CancelTryContinue = 6
    }

    /// <summary>
    /// Icons that can appear in a message box displayed by ExternalHostApp.ShowMessageBox.
    /// These values were copied from the LabVIEW 10 version of MessageBox.Icons.
    /// </summary>
    public enum MaxMessageBoxIcon
    {
        /// <summary>
        /// The icon values are bit flags in steps of 16, with UserIcon apart from them.
        /// </summary>
        UserIcon = 128,
        Error = 16,
        Question = 32,
        Warning = 48,
        Information = 64
    }

    /// <summary>
    /// Results from closing a message box displayed by ExternalHostApp.ShowMessageBox.
    /// These values were copied from the LabVIEW 10 version of MessageBox.Result.
    /// </summary>
    public enum MaxMessageBoxResult
    {
        /// <summary>
        /// Results start at 1, so 0 is never a valid result.
        /// </summary>
        OK = 1,
        Cancel = 2,
        Abort = 3,
        Retry = 4,
        Ignore = 5,
        Yes = 6,
        No = 7,
        Close = 8,
        Help = 9
    }
}

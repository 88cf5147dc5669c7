namespace Xamarin.AndroidPlayer
{
    /// <summary>
    /// Button sets for WinUtils.QuestionUser dialogs: OK alone, or OK and Cancel.
    /// </summary>
    public enum AlertUserDialogButton {
        OK,
        OKCancel,
    }
}

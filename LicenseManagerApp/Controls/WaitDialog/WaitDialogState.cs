/*
 * Stages of a waited job: Start while it runs, then CompletedSuccessfully or Failed.
 */
namespace LicenseManager.Controls.WaitDialog
{
    public enum WaitDialogState
    {
        Start,
        CompletedSuccessfully,
        Failed
    }
}

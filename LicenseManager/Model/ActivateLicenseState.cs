namespace LicenseManager.Model
{
	public enum ActivateLicenseState
	{
		Start,

		GettingRemoteContext,

		GettingLicenseFromServer,

		SettingRemoteUpdateFile,

		SendingReceipt,

		FinishedSuccessfull,

		Error
	}
}

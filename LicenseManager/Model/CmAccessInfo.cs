/*
 * Enumerations of license container kinds and access modes; access mode values step by 0x100.
 */
namespace LicenseManager.Model
{
	public enum CMContainerType
	{
		Dongle,
		ActivationCode,
		ServerDongle
	}

	public enum CMAccessMode
	{
		NoUserLimit = 0x100,
		Exclusive = 0x200,
		StationShare = 0x300,
	}
}

namespace JalsaLix.Model.Client
{
	/// <summary>
	/// Sent as an int32. The response message names the granted result Success and UserManager
	/// names it Ok: both are the same value.
	/// </summary>
	public enum LicensePollResult
	{
		Ok = 0,
		Success = Ok,
		LicenseInUse = 1
	}
}

/*
 * Registry access flags, set as separate bits so they can be combined with bitwise OR.
 */
namespace nCrunch.Core.Configuration
{
	public enum RegSAM
	{
		QueryValue = 0x0001,
		SetValue = 0x0002,
		CreateSubKey = 0x0004,
		EnumerateSubKeys = 0x0008,
		Notify = 0x0010,
		CreateLink = 0x0020,
		WOW64_32Key = 0x0200,
		WOW64_64Key = 0x0100,
		WOW64_Res = 0x0300,
		/// <summary>
		/// Read works out to 0x20019, Execute has the same value, and WOW64_Res holds both WOW64
		/// bits.
		/// </summary>
		Read = QueryValue | EnumerateSubKeys | Notify | 0x00020000,
		Write = SetValue | CreateSubKey | 0x00020000,
		Execute = Read,
		AllAccess = QueryValue | SetValue | CreateSubKey | EnumerateSubKeys | Notify | CreateLink | 0x000F0000,
	}

}

// STAND-IN: the licence-key decoder (the maker's licence-key check) is not in the tree.
// This stand-in accepts no key: every entered key is refused. It decodes nothing and knows no key
// scheme. The evaluation and licence-server paths of UserManager do not go through it.
namespace JalsaLix.Model.Client
{
	using System;

	internal class Decoder
	{
		public Decoder(string key)
		{
		}

		public UserCheckResult GetUserCheckResult(string licenseName, DateTime applicableLicensesStartDate, string productAuthenticationData)
		{
			return new UserCheckResult(false, true, "This license key cannot be checked: the license key check is not part of this build", null);
		}
	}
}

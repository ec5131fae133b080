namespace JalsaLix.Model.Client
{
	using System;
	using nCrunch.Common;

	/// <summary>
	/// Tells the user how long the evaluation has left, counted in whole days from now (rounded up)
	/// to the earlier of the evaluation and licence expiry.
	/// </summary>
	public class ExpiryPendingMessage
	{
		private readonly DateTime _expiry;

		public ExpiryPendingMessage(DateTime evaluationExpiry, DateTime licenseExpiry)
		{
			_expiry = evaluationExpiry < licenseExpiry ? evaluationExpiry : licenseExpiry;
		}

		public UserCheckResult EvaluationExpiryMessage
		{
			get
			{
				var now = CurrentDate.UtcNow;
				if (_expiry <= now)
				{
					return new UserCheckResult(false, true, "The evaluation period for this product has ended");
				}

				var daysLeft = (int)Math.Ceiling((_expiry - now).TotalDays);
				return new UserCheckResult(true, true, "This product is using an evaluation license, which expires in " + daysLeft + (daysLeft == 1 ? " day" : " days"));
			}
		}
	}
}

/*
 * Wraps an RdiReadDataValuesRequest and a correlation Guid as a serializable client message, both
 * fixed at construction.
 */
using System;
using nCrunch.Common;
using nCrunch.Core.RuntimeDataInspection;

namespace nCrunch.Core.Grid.Messages
{
	[Serializable]
	public class ClientRdiDataValuesRequestedMessage : ClientMessage
	{
		private readonly RdiReadDataValuesRequest request;
		private readonly Guid correlationId;

		/// <summary>
		/// Neither argument is checked, so a null request or empty Guid is stored as given.
		/// </summary>
		public ClientRdiDataValuesRequestedMessage(RdiReadDataValuesRequest request, Guid correlationId)
		{
			this.request = request;
			this.correlationId = correlationId;
		}

		public RdiReadDataValuesRequest Request { get { return request; } }
		public Guid CorrelationId { get { return correlationId; } }
	}
}

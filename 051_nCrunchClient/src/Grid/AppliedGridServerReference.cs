/*
 * Grid server reference that also carries an applies-to scope, passing address, password hash,
 * encryption flag and key hash unchanged to the base.
 */
using System;
using nCrunch.Core.Configuration;
using nCrunch.Core.Grid;

namespace nCrunch.Client.Grid
{
	[Serializable]
	public class AppliedGridServerReference : GridServerReference
	{
		public AppliedGridServerReference(GridAddress address, string passwordHash, GridServerAppliesTo appliesTo, bool useEncryption = true, string publicKeyHash = null) : base(address, passwordHash, useEncryption, publicKeyHash)
		{
			AppliesTo = appliesTo;
		}

		public GridServerAppliesTo AppliesTo { get; private set; }
	}
}

/*
 * Serializable result of primary test selection: the test, which may be null, and how it was
 * chosen.
 */
using System;

namespace nCrunch.Client.Model.CodeCoverage.UI
{
	[Serializable]
	public class SelectedPrimaryTest
	{
		public readonly PrimaryTestSource Source;
		public readonly ModelTest Test;

		public SelectedPrimaryTest(PrimaryTestSource source, ModelTest test)
		{
			Source = source;
			Test = test;
		}
	}
}

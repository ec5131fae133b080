/*
 * Identifies a scope frame chosen in the UI by the selected document line, a flat frame index and
 * one or more tests.
 */
using System;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Common;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
	[Serializable]
	public class UiScopeFrameIdentifier
	{
		/// <summary>
		/// uint.MaxValue serves as the reserved flat index value.
		/// </summary>
		public const uint AnyScopeFrameIndex = uint.MaxValue;

		public UiScopeFrameIdentifier(SelectedDocumentLine selectedLine, uint flatScopeFrameIndex, TestName test)
		{
			SelectedLine = selectedLine;
			FlatScopeFrameIndex = flatScopeFrameIndex;

			// The single-test constructor wraps the test in a one-element array, so Tests is
			// always an array with one item here.
			Tests = new[] { test };
		}

		public UiScopeFrameIdentifier(SelectedDocumentLine selectedLine, uint flatScopeFrameIndex, TestName[] tests)
		{
			SelectedLine = selectedLine;
			FlatScopeFrameIndex = flatScopeFrameIndex;

			Tests = tests;
		}

		public SelectedDocumentLine SelectedLine { get; private set; }

		public TestName[] Tests { get; private set; }

		public uint FlatScopeFrameIndex { get; private set; }

		public override string ToString()
		{
			// Shows the test itself when there is one, otherwise only the count; two tests at
			// index 3 give "line:3:2".
			if (Tests.Length == 1) return SelectedLine + ":" + FlatScopeFrameIndex + ":" + Tests[0];
			return SelectedLine + ":" + FlatScopeFrameIndex + ":" + Tests.Length;
		}
	}
}

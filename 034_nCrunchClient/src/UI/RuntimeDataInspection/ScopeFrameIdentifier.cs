/*
 * Identifies one scope frame of runtime data by three values: the selected document line, the
 * frame's index and the test name. Each is set once in the constructor and exposed read-only. The
 * type is marked Serializable, and ToString gives a slash-separated form of the three parts.
 */
using System;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
	[Serializable]
	public class ScopeFrameIdentifier
	{
		private Model.CodeCoverage.UI.SelectedDocumentLine selectedLine;
		private Common.TestName test;
		private uint scopeFrameIndex;

		public ScopeFrameIdentifier(Model.CodeCoverage.UI.SelectedDocumentLine selectedLine, uint scopeFrameIndex, Common.TestName test)
		{
			SetSelectedLine(selectedLine);
			SetScopeFrameIndex(scopeFrameIndex);
			SetTest(test);
		}

		public Model.CodeCoverage.UI.SelectedDocumentLine SelectedLine
		{
			get { return selectedLine; }
		}

		private void SetSelectedLine(Model.CodeCoverage.UI.SelectedDocumentLine value)
		{
			selectedLine = value;
		}

		public Common.TestName Test
		{
			get { return test; }
		}

		private void SetTest(Common.TestName value)
		{
			test = value;
		}

		public uint ScopeFrameIndex
		{
			get { return scopeFrameIndex; }
		}

		private void SetScopeFrameIndex(uint value)
		{
			scopeFrameIndex = value;
		}

		public override string ToString()
		{
            // Each part uses its own ToString, so line L, index 3 and test T give "L/3/T". A null
            // line or test contributes an empty string.
            return SelectedLine + "/" + ScopeFrameIndex + "/" + Test;
		}
	}
}

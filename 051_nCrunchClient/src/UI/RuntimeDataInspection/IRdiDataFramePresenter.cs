/*
 * Takes either an error message or a resolved scope frame, with its request data, tests under
 * aggregation, selected line, filters and navigation origin, and presents it.
 */
using System;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Common;
using nCrunch.Client.Model;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
	public interface IRdiDataFramePresenter
	{
		/// <summary>
		/// Everything but the message is optional, so an error can be reported with no test, line
		/// or request id attached.
		/// </summary>
		void ProvideErrorFrame(string message, ModelTest test = null, SelectedDocumentLine documentLine = null, Guid requestId = default(Guid), bool forUserInterface = true);

		void ProvideScopeFrame(RdiPersistentScopeFrameRequestData frameRequestData, ResolvedScopeFrame resolvedFrame, TestName[] testsUnderAggregation, SelectedDocumentLine selectedLine, ModelTest test, RdiDataPointFilter[] filters, RdiScopeFrameIdentifier navigationOrigin);
	}
}

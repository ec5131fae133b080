/*
 * Decides whether a project's build state is worth reporting through MCP.
 * ProjectContainsReportableBuildErrors combines the other two checks: load errors count first, and
 * otherwise a usable primary build output must exist before build errors or an analysis failure
 * are looked at.
 */
using System;
using System.Linq;
using nCrunch.Client.Model;
 
namespace nCrunch.Client.MCP
{
	internal static class McpBuildMessageFilter
	{
		public static bool ProjectContainsUsefulBuildMessages(ModelComponent component)
		{
			// Only built or test-failed components with a snapshot and a primary build output
			// pass, so later checks can dereference PrimaryBuildOutput without a null check.
			if ((component.State.Status == ModelComponentStatus.BuildFailed || component.State.Status == ModelComponentStatus.BuildSuccessful || component.State.Status == ModelComponentStatus.UnderlyingTestFailure) && component.SnapshotComponent != null && component.SnapshotComponent.PrimaryBuildOutput != null)
				return true;

			return false;
		}

		public static bool ProjectContainsReportableBuildErrors(ModelComponent component)
		{
			// Load errors are checked before build status, because a project that failed to load
			// may have no build output.
			if (ProjectContainsReportableProjectLoadError(component))
				return true;

			if (!ProjectContainsUsefulBuildMessages(component))
				return false;

			if (component.SnapshotComponent.PrimaryBuildOutput.BuildErrors.Any())
				return true;

			// An analysis failure message counts as an error even when the build itself produced
			// no errors.
			if (component.SnapshotComponent.PrimaryAnalysisOutput != null && component.SnapshotComponent.PrimaryAnalysisOutput.FailureMessage != null)
				return true;

			return false;
		}

		public static bool ProjectContainsReportableProjectLoadError(ModelComponent component)
		{
			// Load errors with a null or empty message are ignored, so a list holding only such
			// entries reports nothing.
			if ((component.SnapshotComponent != null) && (component.SnapshotComponent.LoadErrors != null) && component.SnapshotComponent.LoadErrors.Any(e => !String.IsNullOrEmpty(e.ErrorMessage)))
				return true;

			return false;
		}
	}
}

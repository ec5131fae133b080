/*
 * Waits for a project's build XML to become available, then invokes the add action with the
 * project path on the UI queue. Each attempt is queued as a UI action that starts an asynchronous
 * request; a null result schedules a fresh attempt after 500 milliseconds, with no limit on
 * retries.
 */
namespace nCrunch.VSAddIn
{
	using System;
	using Client;
	using Common;
	using Common.IO;
	using Compiler;
	using Core.Threading;
	using Synchronisation;

	public class DelayedProjectAdder
	{
		FilePath projectFilePath;
		IMSBuildProjectDataProxy buildDataProxy;
		Action<FilePath> addProjectAction;

		public DelayedProjectAdder(FilePath projectFilePath, IMSBuildProjectDataProxy buildDataProxy, Action<FilePath> addProjectAction)
		{
			this.addProjectAction = addProjectAction;
			this.buildDataProxy = buildDataProxy;
			this.projectFilePath = projectFilePath;
		}
		
		public void AddProjectWhenXmlIsAvailable()
		{
			AddProjectWhenXmlIsAvailableImpl();
		}

		void AddProjectWhenXmlIsAvailableImpl()
		{
			QueuedActionHandler.QueueUIAction(AddProjectWhenXmlIsAvailableInMS, false);
		}

		void AddProjectWhenXmlIsAvailableInMS()
		{
			buildDataProxy.GetBuildXmlForProjectASync(projectFilePath, OnBuildXmlCompleted);
		}

		void OnBuildXmlCompleted(FilePath projectFile, BuildXml buildXml)
		{
			// The XML itself is not passed on; a non-null result only signals that the project can
			// now be added.
			if (buildXml != null)
				QueuedActionHandler.QueueUIAction(AddProject, false);
			else
				ServiceLocator.Get<ITimerFactory>().InvokeTimedAction(TimeSpan.FromMilliseconds(500), AddProjectWhenXmlIsAvailableImpl, false);
		}

		void AddProject()
		{
			addProjectAction.Invoke(projectFilePath);
		}
	}
}

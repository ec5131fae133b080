/*
 * Declares two operations over Visual Studio automation objects: reading one project's references,
 * and flattening a Projects collection into a single list.
 */
using System.Collections.Generic;
using EnvDTE;
using EnvDTE80;
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.TestExecution;

namespace nCrunch.VSAddIn.Synchronisation
{
    public interface IProjectIntegrationProxy
    {
        IList<ProjectReference> GetProjectReferences(Project project);
        IList<Project> GetFlattenedProjectList(Projects projects);
    }
}

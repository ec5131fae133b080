/*
 * Reads the Visual Studio automation model (EnvDTE) to describe a project's references and to turn
 * the solution's nested project tree into a flat list. GetProjectReferences walks the references
 * of one project and builds a ProjectReference for each, marking whether it points at another
 * project in the solution. GetFlattenedProjectList goes down through solution folders recursively
 * and keeps only entries that IsProject accepts. No state is shared between calls.
 */
using System.Collections.Generic;
using EnvDTE;
using VSLangProj;
using VSLangProj80;

namespace nCrunch.VSAddIn.Synchronisation
{
    public class ProjectIntegrationProxy : IProjectIntegrationProxy
    {
        public IList<ProjectReference> GetProjectReferences(Project project)
        {
            var projectReferences = new List<ProjectReference>();
            // This is a direct cast, so a project whose automation object is not a VSProject2
            // throws instead of yielding an empty list.
            var vsProject = (VSProject2)project.Object;
            foreach (Reference reference in vsProject.References)
            {
                // Workaround to handle failures due to "Common Development and Debugging Tools C# in Visual Studio 2010" package not installed
                if (reference.Path.EndsWith("Microsoft.VC10.DebuggerVisualizers.dll"))
                    continue;
                var projectReference = new ProjectReference
                                           {
                                               IsProjectReference = reference.SourceProject != null,
                                           };
                // Filename is set only for project-to-project references; assembly references
                // leave it at its default.
                if (reference.SourceProject != null)
                    projectReference.Filename = reference.SourceProject.FileName;
                // Path is copied for both kinds of reference.
                projectReference.Path = reference.Path;

                projectReferences.Add(projectReference);
            }
            return projectReferences;
        }

        public IList<Project> GetFlattenedProjectList(Projects projects)
        {
            var flattenedProjectList = new List<Project>();
            foreach (Project project in projects)
            {
                flattenedProjectList.AddRange(GetFlattenedProjectList(project));
            }
            return flattenedProjectList;
        }

        /// <summary>
        /// A real project contributes itself. A solution folder contributes whatever its nested
        /// items contribute, including deeper folders. Any other entry contributes nothing.
        /// </summary>
        private IEnumerable<Project> GetFlattenedProjectList(Project project)
        {
            var flattenedProjectList = new List<Project>();
            if (IsProject(project))
                flattenedProjectList.Add(project);
            else if (IsSolutionFolder(project))
            {
                foreach (ProjectItem projectItem in project.ProjectItems)
                {
                    // Items without a SubProject are plain files inside the folder, not nested
                    // projects, so they are skipped.
                    if (!IsSubProjectItem(projectItem))
                        continue;
                    flattenedProjectList.AddRange(GetFlattenedProjectList(projectItem.SubProject));
                }
            }
            return flattenedProjectList;
        }

        private static bool IsSubProjectItem(ProjectItem projectItem)
        {
            return projectItem.SubProject != null;
        }

        private static bool IsSolutionFolder(Project project)
        {
            // Kind is upper-cased before the ordinal == comparison so that the case of the GUID
            // string does not affect the match.
            return project.Kind.ToUpperInvariant() == EnvDTE80.ProjectKinds.vsProjectKindSolutionFolder;
        }

        private static bool IsProject(Project project)
        {
            // Entries without an automation object are not treated as projects.
            if (project.Object == null)
                return false;
            if (project.Object is VSProject2)
                return true;
            // Objects that are not VSProject2 still count when their runtime type's short name is
            // ProjectNode; the namespace is not checked.
            return project.Object.GetType().Name == "ProjectNode";
        }
    }
}

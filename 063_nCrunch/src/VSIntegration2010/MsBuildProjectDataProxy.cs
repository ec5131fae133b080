/*
 * Reads MSBuild project data from projects already loaded in the global project collection, and
 * forwards edits to those projects to one handler by hooking a non-public XML-changed event on
 * each project's root element. Subscriptions are kept per project path in a dictionary. A
 * dynamically emitted method adapts the event's delegate type to the public static
 * OnProjectXmlChanged, which resolves the owning project's path and calls the static handler. That
 * handler must be set before any subscribed project changes.
 */
namespace nCrunch.VSIntegration2010
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Reflection.Emit;
    using Microsoft.Build.Construction;
    using Microsoft.Build.Evaluation;
    using nCrunch.Common;
    using nCrunch.Common.Containers;
    using nCrunch.Common.IO;
    using nCrunch.Common.Logging;
    using nCrunch.Compiler;
    using nCrunch.VSAddIn.Synchronisation;

    public class MsBuildProjectDataProxy : IMSBuildProjectDataProxy
    {
        public BuildXml GetBuildXmlForProject(FilePath projectFilePath)
        {
            var project = getProject(projectFilePath);
            if (project == null)
                return null;

            return new BuildXml(project.Xml.RawXml);
        }

        public DateTime GetTimeLastChangedForProject(FilePath projectFilePath)
        {
            var project = getProject(projectFilePath);
            return project.Xml.TimeLastChanged;
        }

        public bool TrySubscribeToChangeEvent(FilePath projectFilePath)
        {
            var project = getProject(projectFilePath);
            if (project == null)
                return false;

            try
            {
                // Reflection failures inside the constructor land in the catch and make this
                // report false. One example is the event not existing, where GetEvent yields null
                // and reading EventHandlerType throws.
                _changeEventSubscriptionsByProjectFilePath[projectFilePath] = new ChangeEventSubscription(project.Xml);
            }
            catch (Exception e)
            {
                ServiceLocator.Get<ILogger>().LogLine("This configuration does not support direct XML synchronisation with projects - using fallback method.  Exception was: " + e);
                return false;
            }
            
            return true;
        }

        public bool TryUnsubscribeFromChangeEvent(FilePath projectFilePath)
        {
            // Returns false when no subscription was recorded for this path.
            var subscription = _changeEventSubscriptionsByProjectFilePath.TryGet(projectFilePath);
            if (subscription != null)
            {
                subscription.Unsubscribe();
                _changeEventSubscriptionsByProjectFilePath.Remove(projectFilePath);
                return true;
            }

            return false;
        }

        public Action<FilePath> ChangeEventHandler
        {
            get { return _changeEventHandler; }
            set { _changeEventHandler = value; }
        }

        private IDictionary<FilePath, ChangeEventSubscription> _changeEventSubscriptionsByProjectFilePath = new Dictionary<FilePath, ChangeEventSubscription>();
        /// <summary>
        /// Static, so setting ChangeEventHandler on any instance replaces the handler used for
        /// every subscription.
        /// </summary>
        private static Action<FilePath> _changeEventHandler;

        private class ChangeEventSubscription
        {
            public ChangeEventSubscription(ProjectRootElement projectRootElement)
            {
                _projectRootElement = projectRootElement;
                _changeEvent = getOnProjectXmlChangedEvent(projectRootElement);

                var handlerMethod = typeof (MsBuildProjectDataProxy).GetMethod("OnProjectXmlChanged", BindingFlags.Static | BindingFlags.Public);
                // Emits a method taking (object, EventArgs) that passes both arguments straight to
                // OnProjectXmlChanged. That lets CreateDelegate bind it to whatever handler type
                // the non-public event declares.
                var proxyMethod = new DynamicMethod("onProjectXmlChangedImpl", null, new[] {typeof (object), typeof (EventArgs)});
                var proxyIL = proxyMethod.GetILGenerator();
                proxyIL.Emit(OpCodes.Ldarg_0);
                proxyIL.Emit(OpCodes.Ldarg_1);
                proxyIL.Emit(OpCodes.Call, handlerMethod);
                proxyIL.Emit(OpCodes.Ret);
                _proxyMethodDelegate = proxyMethod.CreateDelegate(_changeEvent.EventHandlerType);

                // Passing true fetches the add accessor even though it is non-public. The delegate
                // is kept so Unsubscribe can remove the same instance.
                _changeEvent.GetAddMethod(true).Invoke(projectRootElement, new object[] { _proxyMethodDelegate });
            }

            private EventInfo getOnProjectXmlChangedEvent(ProjectRootElement projectRootElement)
            {
                // Looks up a non-public instance event on the runtime type of the root element,
                // since it is not exposed publicly.
                return projectRootElement.GetType().GetEvent("OnProjectXmlChanged", BindingFlags.Instance | BindingFlags.NonPublic);
            }

            public void Unsubscribe()
            {
                _changeEvent.GetRemoveMethod(true).Invoke(_projectRootElement, new object[] { _proxyMethodDelegate });
            }

            private ProjectRootElement _projectRootElement;
            private EventInfo _changeEvent;
            private Delegate _proxyMethodDelegate;
        }

        public static void OnProjectXmlChanged(object sender, object args)
        {
            // The sender is the root element that raised the event. Its containing project's full
            // path identifies which project changed.
            var filePath = FilePath.FromAbsolutePath(((ProjectRootElement)sender).ContainingProject.FullPath);
            _changeEventHandler(filePath);
        }

        private Project getProject(FilePath projectFilePath)
        {
            // Matches the path case-insensitively and takes the first match. It returns null when
            // no loaded project has that path.
            return ProjectCollection.GlobalProjectCollection.LoadedProjects.FirstOrDefault(p => string.Compare(p.FullPath, projectFilePath.AbsolutePath, true) == 0);
        }

    }
}

/*
 * Reports in-memory edits to MSBuild project XML by hooking a non-public change event on
 * ProjectRootElement through reflection. The static constructor emits one proxy method with the
 * event's handler signature that forwards to OnProjectXmlChanged. Subscribing adds that proxy to a
 * project element and records whom to notify, indexed both by the watched file's path and by the
 * parent project path the caller gave. When the event fires, each subscription for the changed
 * file calls its handler with its parent path. All state is static and guarded by one lock.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Microsoft.Build.Construction;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;

namespace nCrunch.VSIntegration2010
{
	public static class MSBuildProjectChangeEventIntegrator
	{
		private static readonly ListDictionary<FilePath, ChangeSubscription> _subscriptionsByParentProject = new ListDictionary<FilePath, ChangeSubscription>();
		private static readonly ListDictionary<FilePath, ChangeSubscription> _subscriptionsByChildProject = new ListDictionary<FilePath, ChangeSubscription>();

		private class ChangeSubscription
		{
			public FilePath ParentProjectPath;
			public FilePath ChildProjectPath;
			public Action<FilePath> Handler;
			public ProjectRootElement Project;
		}

		static MSBuildProjectChangeEventIntegrator()
		{
			_lockHandle = new object();
			lock (_lockHandle)
			{
				var syntheticEventMethod = new DynamicMethod("onProjectXmlChangedImpl", null, new[] { typeof(object), typeof(EventArgs) });
				var il = syntheticEventMethod.GetILGenerator();
				il.Emit(OpCodes.Ldarg_0);
				il.Emit(OpCodes.Ldarg_1);
				// The emitted body loads the sender and arguments and calls the public static
				// OnProjectXmlChanged, so that method must keep its name and stay public.
				il.Emit(OpCodes.Call, typeof(MSBuildProjectChangeEventIntegrator).GetMethod("OnProjectXmlChanged", BindingFlags.Public | BindingFlags.Static) ?? throw new InvalidOperationException("NULL: typeof(MSBuildProjectChangeEventIntegrator).GetMethod(\"OnProjectXmlChanged\", BindingFlags.Public | BindingFlags.Static)"));
				il.Emit(OpCodes.Ret);

				_changeEvent = typeof(ProjectRootElement).GetEvent("OnProjectXmlChanged", BindingFlags.NonPublic | BindingFlags.Instance);
				if (_changeEvent == null)
					throw new InvalidOperationException("NULL: _changeEvent = typeof(ProjectRootElement).GetEvent(\"OnProjectXmlChanged\", BindingFlags.NonPublic | BindingFlags.Instance);");

				// The delegate is bound to the event's own handler type so the reflective add and
				// remove calls accept it; the same instance serves both.
				_proxyHandler = syntheticEventMethod.CreateDelegate(_changeEvent.EventHandlerType);
			}
		}

		public static void OnProjectXmlChanged(object sender, object args)
		{
			lock (_lockHandle)
			{
				ErrorHandler.DoWithErrorHandling(() =>
				{
					// The changed element's containing project path is the key under which
					// subscriptions were stored as child paths.
					var projectPath = FilePath.FromAbsolutePath(((ProjectRootElement)sender).ContainingProject.FullPath);
					Logger.LogLine("Project XML reported as changed for " + projectPath);

					foreach (var subscription in _subscriptionsByChildProject.Get(projectPath))
						subscription.Handler(subscription.ParentProjectPath);
				});
			}
		}

		public static void SubscribeToProjectChanges(ProjectRootElement projectRootElement, FilePath parentProjectPath, Action<FilePath> handler)
		{
			lock (_lockHandle)
			{
				ErrorHandler.DoWithErrorHandling(() =>
				{
					_changeEvent.GetAddMethod(true).Invoke(projectRootElement, new object[] { _proxyHandler });

					var subscription = new ChangeSubscription { ParentProjectPath = parentProjectPath, ChildProjectPath = FilePath.FromAbsolutePath(projectRootElement.FullPath), Handler = handler, Project = projectRootElement };

					_subscriptionsByChildProject.Add(subscription.ChildProjectPath, subscription);
					_subscriptionsByParentProject.Add(subscription.ParentProjectPath, subscription);
				});
			}
		}

		public static void UnsubscribeFromProjectChanges(FilePath parentProjectPath)
		{
			lock (_lockHandle)
			{
				ErrorHandler.DoWithErrorHandling(() =>
				{
					foreach (var subscription in _subscriptionsByParentProject.Get(parentProjectPath).ToArray())
					{
						// Each recorded subscription removes one instance of the proxy handler
						// from the element it was added to.
						_changeEvent.GetRemoveMethod(true).Invoke(subscription.Project, new object[] { _proxyHandler });
						_subscriptionsByChildProject.Remove(subscription.ChildProjectPath, subscription);
					}

					_subscriptionsByParentProject.RemoveAll(parentProjectPath);
				});
			}
		}

		public static void UnsubscribeFromAllProjectChanges()
		{
			lock (_lockHandle)
			{
				ErrorHandler.DoWithErrorHandling(() =>
				{
					// Keys are copied first because each call removes its key; the nested call
					// takes the same lock again, which a .NET monitor allows on the same thread.
					foreach (var parentProject in _subscriptionsByParentProject.Keys.ToArray())
						UnsubscribeFromProjectChanges(parentProject);

					_subscriptionsByChildProject.Clear();
				});
			}
		}

		private static readonly object _lockHandle;
		private static readonly Delegate _proxyHandler;
		private static readonly EventInfo _changeEvent;
	}
}

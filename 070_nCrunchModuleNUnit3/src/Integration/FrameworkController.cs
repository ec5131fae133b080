/*
 * Drives NUnit's own FrameworkController entirely through reflection, so this module has no
 * compile-time binding to a particular NUnit build. The constructor finds the controller type and
 * its (Assembly, string, IDictionary) constructor in the supplied NUnit assembly, then creates one
 * instance for the test assembly. Each public method constructs one of the controller's nested
 * action types, passing that instance and a handler prepared by wrapHandler. Results come back
 * only through the handler's callbacks.
 */
using nCrunch.TestExecution.Reflection;
using System;
using System.Collections;
using System.Reflection;

namespace nCrunch.Module.NUnit3.Integration
{
	[Isolated(IsolationMode.IsolatedInDotNetClassic)]
	internal class FrameworkController
	{
		private Object _instance;
		private Type _controllerType;
		private DynamicProxy _callbackHandlerProxy;

		public FrameworkController(Assembly nunitAssembly, Assembly testAssembly, DynamicProxy callbackHandlerProxy)
		{
			_callbackHandlerProxy = callbackHandlerProxy;

			_controllerType = nunitAssembly.GetType("NUnit.Framework.Api.FrameworkController");

			if (_controllerType == null)
				throw new Exception("NCrunch was unable to find the type for NUnit's FrameworkController.  Most likely this version of NUnit is not supported by this version of NCrunch.");

			var newController = _controllerType.GetConstructor(new[] { typeof(Assembly), typeof(string), typeof(IDictionary) });

			if (newController == null)
				throw new Exception("NCrunch was unable to find a constructor for NUnit's FrameworkController.  Most likely this version of NUnit is not supported by this version of NCrunch.");

			// NUnit is asked to raise events synchronously and to use a single test worker.
			var settings = new System.Collections.Hashtable();
			settings.Add("SynchronousEvents", true);
			settings.Add("NumberOfTestWorkers", 1);

			_instance = newController.Invoke(new object[] { testAssembly, string.Empty, settings });
		}

		/// <summary>
		/// With a proxy, the NUnit3CallbackProxy is wrapped so that it presents the callback
		/// interface NUnit3TestFramework requested for NUnit. Without one, the bare
		/// NUnit3CallbackProxy is passed.
		/// </summary>
		private object wrapHandler(INUnit3CallbackHandler handler)
		{
			return _callbackHandlerProxy != null ? _callbackHandlerProxy.CreateProxyInstance(new NUnit3CallbackProxy(handler)) : new NUnit3CallbackProxy(handler);
		}

		public void LoadTests(INUnit3CallbackHandler handler)
		{
			// The created action object is discarded. If NUnit lacks the nested type,
			// GetNestedType returns null and CreateInstance throws.
			Activator.CreateInstance(_controllerType.GetNestedType("LoadTestsAction", BindingFlags.Public | BindingFlags.NonPublic), new object[] { _instance, wrapHandler(handler) });
		}

		public void ExploreTests(INUnit3CallbackHandler handler)
		{
			Activator.CreateInstance(_controllerType.GetNestedType("ExploreTestsAction", BindingFlags.Public | BindingFlags.NonPublic), new object[] { _instance, "<filter/>", wrapHandler(handler) });
		}

		public void RunTests(INUnit3CallbackHandler handler, string filter)
		{
			Activator.CreateInstance(_controllerType.GetNestedType("RunTestsAction", BindingFlags.Public | BindingFlags.NonPublic), new object[] { _instance, filter, wrapHandler(handler) });
		}

		public void StopRun(INUnit3CallbackHandler handler, bool force)
		{
			Activator.CreateInstance(_controllerType.GetNestedType("StopRunAction", BindingFlags.Public | BindingFlags.NonPublic), new object[] { _instance, force, wrapHandler(handler) });
		}
	}
}

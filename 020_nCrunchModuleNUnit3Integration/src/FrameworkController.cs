/*
 * Drives NUnit's framework controller entirely through reflection. The constructor finds the
 * controller type in the supplied NUnit assembly and builds one instance bound to the test
 * assembly. Each public method looks up a nested action type by name and instantiates it with that
 * instance, an argument where needed, and a wrapped callback handler. The action object is
 * discarded, so constructing it is the whole call, and any output reaches the caller only through
 * the handler's callbacks. The interactor loads tests right after construction, before any
 * exploration or run.
 */
using System;
using System.Collections;
using System.Reflection;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Module.NUnit3.Integration
{
    internal class FrameworkController
    {
        private object _instance;
        private Type _controllerType;
        /// <summary>
        /// May be null, in which case handlers reach NUnit as plain callback proxies.
        /// </summary>
        private DynamicProxy _callbackHandlerProxy;

        public FrameworkController(Assembly nunitAssembly, Assembly testAssembly, DynamicProxy callbackHandlerProxy)
        {
            _callbackHandlerProxy = callbackHandlerProxy;
                        
            _controllerType = nunitAssembly.GetType("NUnit.Framework.Api.FrameworkController");

            if (_controllerType == null)
                throw new Exception("NCrunch was unable to find the type for NUnit's FrameworkController.  Most likely this version of NUnit is not supported by this version of NCrunch.");

            // Only the (Assembly, string, IDictionary) constructor is accepted; a controller
            // without it is reported as an unsupported NUnit version.
            ConstructorInfo frameworkControllerConstructor = _controllerType.GetConstructor(new Type[] { typeof(Assembly), typeof(string), typeof(IDictionary) });

            if (frameworkControllerConstructor == null)
                throw new Exception("NCrunch was unable to find a constructor for NUnit's FrameworkController.  Most likely this version of NUnit is not supported by this version of NCrunch.");

            // Events are requested synchronously on a single test worker, so callbacks reach the
            // handler one at a time.
            var settings = new Hashtable();
            settings.Add("SynchronousEvents", true);
            settings.Add("NumberOfTestWorkers", 1);

            _instance = frameworkControllerConstructor.Invoke(new object[] { testAssembly, "", settings });            
        }

        /// <summary>
        /// When a dynamic proxy was supplied, it wraps the callback object before NUnit sees it;
        /// otherwise the plain callback proxy is passed.
        /// </summary>
        private object wrapHandler(INUnit3CallbackHandler handler)
        {
            if (_callbackHandlerProxy != null)
                return _callbackHandlerProxy.CreateProxyInstance(new NUnit3CallbackProxy(handler));
            else
                return new NUnit3CallbackProxy(handler);
        }

        public void LoadTests(INUnit3CallbackHandler handler)
        {
            Type loadTestActionType = _controllerType.GetNestedType("LoadTestsAction", BindingFlags.Public | BindingFlags.NonPublic);
            Activator.CreateInstance(loadTestActionType, _instance, wrapHandler(handler));            
        }

        public void ExploreTests(INUnit3CallbackHandler handler)
        {
            Type loadTestActionType = _controllerType.GetNestedType("ExploreTestsAction", BindingFlags.Public | BindingFlags.NonPublic);
            // An empty filter element places no restriction on which loaded tests are explored.
            Activator.CreateInstance(loadTestActionType, _instance, "<filter/>", wrapHandler(handler));            
        }       

        public void RunTests(INUnit3CallbackHandler handler, string filter)
        {
            Type loadTestActionType = _controllerType.GetNestedType("RunTestsAction", BindingFlags.Public | BindingFlags.NonPublic);
            // The filter is the id-based XML built by the interactor.
            Activator.CreateInstance(loadTestActionType, _instance, filter, wrapHandler(handler));
        }

        public void StopRun(INUnit3CallbackHandler handler, bool force)
        {
            Type loadTestActionType = _controllerType.GetNestedType("StopRunAction", BindingFlags.Public | BindingFlags.NonPublic);
            // The force flag is handed unchanged to NUnit's stop action.
            Activator.CreateInstance(loadTestActionType, _instance, force, wrapHandler(handler));
        }
    }
}

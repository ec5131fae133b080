/*
 * Pairs a new MSpecListener with a dynamic proxy built around it. It also looks up MSpec's
 * ISpecificationRunListener type, so a runner can be given both the interface type and an object
 * for it.
 */
using System;
using nCrunch.Common;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Module.MSpec.Integration
{
	/// <summary>
	/// Wraps the results listener so that the interface type is correctly interpreted by MSpec at runtime.
	/// </summary>
	internal class InterceptingListener
    {
        private readonly MSpecListener _listener;
        private readonly object _proxy;
		private readonly Type _interfaceToProxy;

        public InterceptingListener(TestExecutionMonitor monitor, TestTaskOutput output, TestExecutionMapSet mapSet,
									bool considerInconclusiveTestsAsPassing, DynamicProxy listenerProxy, MSpecTestNameRepository testNameRepository)
        {
            // GetType returns null if the framework assembly has no type of this name, and Type is
            // then null.
            _interfaceToProxy = FrameworkAssembly.Assembly.GetType("Machine.Specifications.Runner.ISpecificationRunListener");

            _listener = new MSpecListener(monitor, output, mapSet, considerInconclusiveTestsAsPassing, testNameRepository);
			// Target exposes this proxy rather than _listener itself.
			_proxy = listenerProxy.CreateProxyInstance(_listener);
        }

		public Type Type
		{
			get { return _interfaceToProxy; }
		}

        public object Target
        {
            get { return _proxy; }
        }
    }


}

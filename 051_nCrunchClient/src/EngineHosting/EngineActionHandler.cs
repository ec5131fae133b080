/*
 * Runs the engine side of a cross-process code request. It receives an EngineActionRequestedEvent,
 * rebuilds the delegate's target by reflection and invokes the named method. If the request asks
 * for it, it publishes EngineActionCompletedEvent with the same Id, even when the work throws.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.EngineHosting
{
    public class EngineActionHandler
    {
        /// <summary>
        /// Argument list for every Invoke call, because the methods sent by EngineActionRequester
        /// come from Action delegates, which take no parameters.
        /// </summary>
        private static readonly object[] nullObjectArray = new object[] { };

        public EngineActionHandler()
        {
            // The subscription lives as long as the router keeps it, so one constructed handler
            // serves all later requests.
            EventRouter.SubscribeTo<EngineActionRequestedEvent>(engineActionRequested);
        }

        protected virtual void engineActionRequested(EngineActionRequestedEvent e) 
        {
            try
            {
                // The type name is assembly-qualified, as the requester builds it, so Type.GetType
                // can load it from another assembly.
                var declaringType = Type.GetType(e.MethodDeclaringTypeName);

                // Searches public and non-public, static and instance methods, because
                // compiler-generated lambda bodies are usually private; overloads are told apart
                // by matching the parameter type names in order. First throws if nothing matches,
                // which still runs the finally block.
                var methodToInvoke = declaringType.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                                                  .First(m => m.Name == e.MethodName &&
                                                              m.GetParameters()
                                                                  .Select(p => p.ParameterType.AssemblyQualifiedName)
                                                                  .ToArray()
                                                                  .IsIdenticalToWithSameSequence(e.MethodParameterTypeNames));

                object instance = null;

                if (!methodToInvoke.IsStatic)
                {
                    // Creates the target, such as a closure class, without running its
                    // constructor; its state comes only from the captured values copied in below.
                    instance = FormatterServices.GetUninitializedObject(declaringType);

                    if (e.Parameters.Length > 0)
                    {
                        var fields = declaringType.GetFields(BindingFlags.Instance | BindingFlags.Public);

                        // Values are assigned by position to the public instance fields, in the
                        // order the requester read them with the same GetFields call. For example,
                        // a closure holding x and y arrives as Parameters [x, y] and fills fields
                        // 0 and 1.
                        for (int index = 0; index < e.Parameters.Length; index++)
                            fields[index].SetValue(instance, e.Parameters[index]);
                    }
                }

                methodToInvoke.Invoke(instance, nullObjectArray);
            }
            finally
            {
                // Done in finally so a requester blocked in ExecuteCodeWithinEngine is released
                // even if lookup or invocation throws; queued requests set ReportCompletion false
                // and get no reply.
                if(e.ReportCompletion) 
                    EventRouter.Publish(new EngineActionCompletedEvent(e.Id));
            }
        }
    }
}

/*
 * Shared event describing one delegate call to run inside the engine. It names the method's
 * assembly-qualified declaring type, its name and parameter type names, and carries the captured
 * field values, a request Id, and whether completion should be reported back.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.EngineHosting
{
    public class EngineActionRequestedEvent : SharedEvent
    {
        /// <summary>
        /// Id pairs this request with its EngineActionCompletedEvent; reportCompletion is true only
        /// for requests whose sender waits.
        /// </summary>
        public EngineActionRequestedEvent(int id, string methodDeclaringTypeName, string methodName, string[] methodParameterTypeNames, object[] parameters, bool reportCompletion)
        {
            ReportCompletion = reportCompletion;            
            MethodDeclaringTypeName = methodDeclaringTypeName;
            MethodName = methodName;
            Parameters = parameters;
            Id = id;
            MethodParameterTypeNames = methodParameterTypeNames;
        }

        public int Id
        {
            get;
            private set;
        }

        public bool ReportCompletion
        {
            get;
            private set;
        }

        public string MethodDeclaringTypeName
        {
            get;
            private set;
        }

        public string MethodName
        {
            get;
            private set;
        }

        /// <summary>
        /// Values of the target's public instance fields, in GetFields order; the array is empty
        /// when the delegate has no target.
        /// </summary>
        public object[] Parameters
        {
            get;
            private set;
        }

        /// <summary>
        /// Assembly-qualified parameter type names, used only to pick the right overload by exact
        /// sequence match.
        /// </summary>
        public string[] MethodParameterTypeNames
        {
            get;
            private set;
        }

        protected override string GetEventSummary()
        {
            // Summaries read as Type.Method, for example a closure type name followed by its
            // lambda method name.
            return MethodDeclaringTypeName + "." + MethodName;
        }
    }
}

using System.Linq;
using System.Reflection;

namespace nCrunch.TestExecution.Reflection
{
    /// <summary>
    /// Stands between a generated proxy and a handler that implements the proxied members under
    /// their own names (NUnit3CallbackProxy.RaiseCallbackEvent, MSTestContext.get_TestName): the
    /// proxy hands every call to HandleMethodCall, which calls the handler's public method of that
    /// name and argument count. A member the handler does not implement returns null.
    /// </summary>
    public class ProxyCallHandler
    {
        private readonly object _handler;

        public ProxyCallHandler(object handler)
        {
            _handler = handler;
        }

        public object HandleMethodCall(string methodName, object[] args)
        {
            var method = _handler.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == args.Length);

            return method?.Invoke(_handler, args);
        }
    }
}

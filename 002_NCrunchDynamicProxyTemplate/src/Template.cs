/*
 * Routes calls to a handler object by looking up its public instance HandleMethodCall once, then
 * invoking it reflectively with a method name and arguments.
 */
using System.Reflection;

namespace NCrunch.DynamicProxyTemplate
{
    public class Template
    {
        private object _callHandler;
        private MethodInfo _handleMethodCallMethod;

        public Template(object callHandler)
        {
            _callHandler = callHandler;
            _handleMethodCallMethod = callHandler.GetType().GetMethod("HandleMethodCall", BindingFlags.Public | BindingFlags.Instance);
        }

        private object handleMethodCall(string methodName, object[] args)
        {
            // Invoke takes parameters positionally, so the name and argument array are packed as
            // two elements.
            return _handleMethodCallMethod.Invoke(_callHandler, new object[] {methodName, args});
        }
    }
}

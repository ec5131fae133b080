/*
 * Wraps one library entry from ReflectedApplicationHostContext.GetReferencedLibraries. Its
 * Identity is read once at construction; Name and Version come from that identity, while Path and
 * Type are read from the entry itself on each access.
 */
namespace nCrunch.Compiler.DnxIntegration
{
    public class ReflectedLibraryDescription
    {
        private object _library;
        private object _instance;

        public ReflectedLibraryDescription(object instance)
        {
            _instance = instance;
            _library = DnxReflectionHelper.GetPropertyValue(instance, "Identity");
        }

        public object Version => DnxReflectionHelper.GetPropertyValue(_library, "Version");

        public string Name => (string)DnxReflectionHelper.GetPropertyValue(_library, "Name");

        public string Path => (string)DnxReflectionHelper.GetPropertyValue(_instance, "Path");

        public string Type => (string)DnxReflectionHelper.GetPropertyValue(_instance, "Type");
    }
}

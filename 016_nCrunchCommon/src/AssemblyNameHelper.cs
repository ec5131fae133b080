namespace nCrunch.Common
{
    public static class AssemblyNameHelper
    {
        public static string GetShortAssemblyName(string assemblyName)
        {
            // Keeps only the text before the first comma, e.g. "Foo, Version=..." becomes "Foo".
            if (assemblyName.Contains(","))
                return assemblyName.Substring(0, assemblyName.IndexOf(','));
            return assemblyName;
        }
    }
}

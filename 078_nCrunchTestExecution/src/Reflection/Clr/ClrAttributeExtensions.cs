namespace nCrunch.TestExecution.Reflection.Clr
{
    public static class ClrAttributeExtensions
    {
        /// <summary>
        /// Matches the attribute's type or any type it derives from by full name, as the reflected
        /// attribute lookups do, so an attribute type loaded from any copy of its assembly matches.
        /// </summary>
        public static bool IsAttributeOfType(this object attribute, string attributeTypeName)
        {
            for (var type = attribute.GetType(); type != null; type = type.BaseType)
            {
                if (type.FullName == attributeTypeName)
                    return true;
            }

            return false;
        }
    }
}

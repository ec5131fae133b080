using System.Linq;
using System.Reflection;

namespace nCrunch.Common
{
    public static class ShallowCloneExtensions
    {
        /// <summary>
        /// A new instance (through the parameterless constructor) with the value of every instance
        /// property that has a setter copied across; fields are not copied, and copied references
        /// are shared with the source.
        /// </summary>
        public static T CreateShallowCloneUsingProperties<T>(this T source) where T : new()
        {
            var clone = new T();

            foreach (var property in typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var setter = property.GetSetMethod(true);
                var getter = property.GetGetMethod(true);
                if (setter == null || getter == null || property.GetIndexParameters().Any())
                    continue;

                setter.Invoke(clone, new[] { getter.Invoke(source, null) });
            }

            return clone;
        }
    }
}

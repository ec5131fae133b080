/*
 * String-array setting that also parses its values into ProjectDependencies. Equality compares
 * that parsed form rather than the raw values.
 */
using System.Linq;
using nCrunch.Common;

namespace nCrunch.Client.Settings
{
    public class ImplicitProjectDependencies : StringArraySettingType
    {
        public ImplicitProjectDependencies(object[] value) : base(value)
        {
            // OfType drops any non-string element, so the raw values and the parsed dependencies
            // can differ in count.
            ProjectDependencies = new ProjectDependencies(value.OfType<string>().ToArray());
        }

        public ImplicitProjectDependencies(string[] value) : base(value.Cast<object>().ToArray())
        {
            ProjectDependencies = new ProjectDependencies(value);
        }

        public ProjectDependencies ProjectDependencies { get; }

        public override string ToString()
        {
            int count = Values.Length;
            // Count comes from the base Values: 0 gives an empty string, 1 gives "[1 dependency]",
            // and 3 gives "[3 dependencies]".
            return count == 0 ? string.Empty : count == 1 ? "[1 dependency]" : "[" + count + " dependencies]";
        }

        protected bool Equals(ImplicitProjectDependencies other)
        {
            // The static object.Equals reaches ProjectDependencies' override, which compares
            // entries in order, so ["A:x","A:y"] and ["A:y","A:x"] are unequal.
            return Equals(ProjectDependencies, other.ProjectDependencies);
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((ImplicitProjectDependencies) obj);
        }

    }
}

/*
 * Pairs a dependency name with a target framework string; two entries are equal only when both
 * strings match ordinally and the runtime types are identical.
 */
namespace nCrunch.Client.Settings;

public class ProjectDependency
{
    public string Name { get; set; }
    public string TargetFramework { get; set; }

    protected bool Equals(ProjectDependency other)
    {
        return Name == other.Name && TargetFramework == other.TargetFramework;
    }

    public override bool Equals(object obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;
        if (obj.GetType() != GetType()) return false;
        return Equals((ProjectDependency) obj);
    }
}

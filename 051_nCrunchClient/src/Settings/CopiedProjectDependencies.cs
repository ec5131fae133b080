/*
 * Subtype of ImplicitProjectDependencies whose equality defers to the base, whose exact-type check
 * keeps it unequal to a plain instance.
 */
using nCrunch.Common;

namespace nCrunch.Client.Settings;

public class CopiedProjectDependencies : ImplicitProjectDependencies
{
    public CopiedProjectDependencies(object[] value) : base(value)
    {
    }

    public override bool Equals(object obj)
    {
        return base.Equals(obj);
    }
}

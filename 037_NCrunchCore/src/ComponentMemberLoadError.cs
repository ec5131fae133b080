/*
 * A load error tied to a single member, shown as the member's file path, a colon, then the
 * message.
 */
using nCrunch.Core.ProjectItems;

namespace nCrunch.Core;

public class ComponentMemberLoadError : ComponentLoadError
{
    public SnapshotComponentMember Member { get; set; }

    public override string ToString()
    {
        return Member.FilePath + ": " + ErrorMessage;
    }
}

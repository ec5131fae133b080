/*
 * Builds the subtree for one project. Code members are grouped, ignoring case, by their directory
 * relative to the project file. Members in the project directory itself become direct children,
 * and each other directory becomes a row holding its members. CreateChildRowsForComponent then
 * nests the directory rows by path and creates any missing parents. Only the unique name is
 * serialized.
 */
namespace nCrunch.Client.UI.HotSpots.Rows;

using System.Collections.Generic;
using System.Linq;
using Common;
using Common.Containers;
using Common.IO;
using nCrunch.Client.Model;
using nCrunch.TestExecution;
using System;

[Serializable]
public class HotSpotsComponentRow : HotSpotsStructureRow
{
    private readonly ComponentUniqueName _componentUniqueName;
    [NonSerialized]
    private readonly ModelComponent _component;

    public HotSpotsComponentRow(ModelComponent component) : base(component.SnapshotComponent.UniqueName.ToString())
    {
        _componentUniqueName = component.SnapshotComponent.UniqueName;
        _component = component;
        if (_component.VisibleTargetFramework == null)
        {
            Name = _component.DteName;
        } else
        {
            Name = _component.DteName + " <" + _component.VisibleTargetFramework + ">";
        }
        // Test projects use image 2, and all other projects use 1.
        PrimaryImageIndex = component.SnapshotComponent.IsTestProject ? 2 : 1;
    }


    public override object GetContextualObject()
    {
        return _componentUniqueName;
    }

    public void CreateChildRowsForComponent()
    {
        Dictionary<string, HotSpotsDirectoryRow> directories = createPrimaryDirectoryRows(_component);
        List<KeyValuePair<string, HotSpotsDirectoryRow>> directoryList = directories.ToList();

        // An index loop lets parents appended below be processed too. For example, if only "a\b\c"
        // exists, it creates "a\b", which later creates "a", and "a" goes under this row.
        for(int index = 0; index < directoryList.Count; index++)
        {
            KeyValuePair<string, HotSpotsDirectoryRow> item = directoryList[index];

            string parent = getParentDirectory(item.Key);
            if(parent.Length == 0)
            {
                AddChild(item.Value);
                continue;
            }

            // A null result means no row exists yet for this parent; otherwise the existing row is
            // reused.
            HotSpotsDirectoryRow parentDirectory = directories.TryGet(parent);
            if(parentDirectory == null)
            {
                // A synthesized parent holds no members and is added to both the map and the list,
                // so later children find it and its own parent gets linked.
                parentDirectory = new HotSpotsDirectoryRow(Id + "\\" + parent, getShortDirectoryName(parent),
                    new ModelCodeMember[0]);
                directories[parent] = parentDirectory;
                directoryList.Add(new KeyValuePair<string, HotSpotsDirectoryRow>(parent, parentDirectory));
            }

            parentDirectory.AddChild(item.Value);
        }
    }

    private Dictionary<string, HotSpotsDirectoryRow> createPrimaryDirectoryRows(ModelComponent component) {
        IEnumerable<IGrouping<string, ModelCodeMember>> groupedCodeMembers = component.CodeMembers.GroupBy(c => getRelativeCodeMemberDirectoryPath(c, component), c => c,StringComparer.InvariantCultureIgnoreCase);
        Dictionary<string, HotSpotsDirectoryRow> directories = new Dictionary<string, HotSpotsDirectoryRow>(StringComparer.InvariantCultureIgnoreCase);

        foreach(var grouping in groupedCodeMembers)
        {
            // A zero-length relative path means the file sits in the project directory; those
            // members are added straight to this row.
            if(grouping.Key.Length == 0)
            {
                foreach (var codeMember in grouping)
                {
                    HotSpotsCodeMemberRow codeMemberRow = new HotSpotsCodeMemberRow(codeMember.Id, codeMember.FilePath.GetFileName());
                    AddChild(codeMemberRow);
                }

                continue;
            }

            // Directory row ids join this row's id and the relative path with a backslash.
            directories.Add(grouping.Key, new HotSpotsDirectoryRow(Id + "\\" + grouping.Key, getShortDirectoryName(grouping.Key), grouping));
        }

        return directories;
    }

    private string getRelativeCodeMemberDirectoryPath(ModelCodeMember member, ModelComponent component)
    {
        return member.FilePath.Directory.MakeRelativeTo(component.SnapshotComponent.ProjFilePath.Directory);
    }

    /// <summary>
    /// Drops the last segment: "a\b\c" gives "a\b", and "a" gives an empty string.
    /// </summary>
    private string getParentDirectory(string dir)
    {
        string[] urlParts = dir.Split('\\');
        return urlParts.Take(urlParts.Length - 1).JoinAsStrings("\\");

    }
    /// <summary>
    /// Keeps the last segment: "a\b\c" gives "c".
    /// </summary>
    private string getShortDirectoryName(string dir) {
        string[] urlParts = dir.Split('\\');
        return urlParts[urlParts.Length - 1];
    }
}

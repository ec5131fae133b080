/*
 * Kind of edit in a diff: none, delete, insert or change.
 */
namespace nCrunch.Client.Model.Diff
{
    public enum EditType { None, Delete, Insert, Change }
}

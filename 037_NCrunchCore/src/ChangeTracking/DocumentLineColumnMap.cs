/*
 * Column-level view of DocumentDiffMap that exposes the protected lookup and mapping under column
 * names; the shared Empty instance has zero size, so every lookup on it returns -1.
 */
namespace nCrunch.Core.ChangeTracking
{
    public class DocumentLineColumnMap : DocumentDiffMap
    {
        public static readonly DocumentLineColumnMap Empty = new DocumentLineColumnMap(0, 0);

        public DocumentLineColumnMap(int fromSize, int toSize) : base(fromSize, toSize)
        {
        }

        public int GetUpdatedColumnForColumn(int columnIndex)
        {
            return GetUpdatedIndexForIndex(columnIndex);
        }

        public void MapColumn(int originalColumnIndex, int newColumnIndex)
        {
            MapIndex(originalColumnIndex, newColumnIndex);
        }
    }
}

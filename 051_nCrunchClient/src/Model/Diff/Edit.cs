/*
 * Holds one diff edit: its type, where it starts in sequences A and B, and how many items it
 * spans. Type and length are fixed once it is created, but both start positions can be shifted
 * afterwards through Offset.
 */
using System.Diagnostics;

namespace nCrunch.Client.Model.Diff
{
    [DebuggerDisplay("Type = {Type}, StartA = {StartA}, StartB = {StartB}, Length = {Length}")]
    public sealed class Edit
    {
        internal Edit(EditType editType, int startA, int startB, int length)
        {
            this.editType = editType;
            this.startA = startA;
            this.startB = startB;
            this.length = length;
        }

        public int Length { get { return length; } }
        public int StartA { get { return startA; } }
        public int StartB { get { return startB; } }
        public EditType EditType { get { return editType; } }
        
        /// <summary>
        /// Adds each offset to its own start, so startA 3 with offsetA 10 becomes 13, while length
        /// and type stay as they were.
        /// </summary>
        public void Offset(int offsetA, int offsetB)
        {
            startA += offsetA;
            startB += offsetB;
        }

        private EditType editType;
        private int length;
        private int startA;
        private int startB;
    }
}

/*
 * Read-only list of edits that also carries the similarity given at construction. Edits can only
 * be added from inside the assembly, and each one added also updates the running total edit
 * length.
 */
using System.Collections.ObjectModel;

namespace nCrunch.Client.Model.Diff
{
    public sealed class EditScript : ReadOnlyCollection<Edit>
    {
        internal EditScript(double similarity)
            : base(new System.Collections.Generic.List<Edit>())
        {
            Similarity = similarity;
        }

        public int TotalEditLength { get { return totalEditLength; } }
        public double Similarity { get; private set; }

        internal void Add(Edit edit)
        {
            // A Change counts double, so a Change of length 3 adds 6; any other type of length 3
            // adds 3.
            if (edit.EditType == EditType.Change)
                totalEditLength += (2 * edit.Length);
            else
                totalEditLength += edit.Length;

            Items.Add(edit);
        }

        private int totalEditLength;
    }
}

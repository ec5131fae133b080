/*
 * Lets a string cell editor validate and convert text into a CPUCoreAssignment, deferring both to
 * that type's own check and constructor.
 */
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
    public class CPUCoreAssignmentTypeConverter : IStringTypeConverter
    {
        public bool IsValid(string str)
        {
            return CPUCoreAssignment.IsValid(str);
        }

        public object Convert(string str)
        {
            return new CPUCoreAssignment(str);
        }
    }
}

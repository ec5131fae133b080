/*
 * Pairs a result value with a navigation value and turns the result into display text.
 */
using nCrunch.Common;
using nCrunch.Core.RuntimeDataInspection;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public class RdiCollapsedDataValuePair
    {
        public RdiCollapsedDataValuePair(RdiDataPointValue primaryValue, RdiDataPointValue navigationValue)
        {
            ResultValue = primaryValue;
            NavigationValue = navigationValue;
        }

        /// <summary>
        /// Falls back to the navigation value when the result is null.
        /// </summary>
        public RdiDataPointValue PrimaryValue => ResultValue ?? NavigationValue;

        public RdiDataPointValue ResultValue { get; }
        public RdiDataPointValue NavigationValue { get; }

        /// <summary>
        /// A null result shows "(void)"; a result whose Value is null shows "(null)". Underscores
        /// are doubled, so a_b becomes a__b.
        /// </summary>
        public string RenderedValue => ResultValue == null ? "(void)" : PrimaryValue.Value.ToStringWithNullTolerance("(null)").Replace("_", "__");
    }
}

/*
 * Lists each mix of the pinned, prioritised and impacted markers, with each value the sum of its
 * parts.
 */
namespace NCrunch.VSAddIn.UI.TestTree.TreeNodes
{
    public enum SecondaryTestStatus
    {
        None = 0,
        Pinned = 1,
        Prioritised = 2,
        Pinned_Prioritised = 3,
        Impacted = 4,
        Pinned_Impacted = 5,
        /// <summary>
        /// Prioritised 2 plus Impacted 4 gives 6.
        /// </summary>
        Prioritised_Impacted = 6,
        Pinned_Prioritised_Impacted = 7
    }
}

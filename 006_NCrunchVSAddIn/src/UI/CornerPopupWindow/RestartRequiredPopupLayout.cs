namespace nCrunch.VSAddIn.UI.CornerPopupWindow
{
    /// <summary>
    /// Corner popup asking for the IDE to be restarted; the engine stays locked until then.
    /// </summary>
    public class RestartRequiredPopupLayout : DefaultPopupLayout
    {
        public RestartRequiredPopupLayout() : base("NCrunch has been updated. Please restart your IDE to continue using NCrunch.")
        {
        }

        public override bool MustBeClosedByUser => true;
    }
}

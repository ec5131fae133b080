namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
    public unsafe partial struct RdiLogState
    {
        /// <summary>
        /// The element counts follow the fixed state, at the marshalled size GetSize reserves.
        /// </summary>
        public static unsafe RdiComponentElementCount* GetElementCountPosition(RdiLogState* state)
        {
            return (RdiComponentElementCount*) ((byte*) state + RdiLogStateSize);
        }
    }
}

namespace nCrunch.Core.GlobalErrorHandling
{
    public partial class GlobalError
    {
        private bool _critical;

        /// <summary>
        /// A critical error is one the user must act on (the console reports it as such); the id
        /// follows from the name and text.
        /// </summary>
        public GlobalError(string name, string text, bool critical = false)
        {
            SetName(name);
            SetText(text);
            _critical = critical;
            UpdateId();
        }

        public bool Critical => _critical;
    }
}

/*
 * Pairs a warning's identity with a hint text. Both are set once, and the private parameterless
 * constructor leaves them null.
 */
using System;

namespace nCrunch.TestExecution
{
    [Serializable]
    public class WarningWithHintText
    {
        private WarningWithHintText()
        {
        }

        public WarningWithHintText(WarningId warning, String text)
        {
            Warning = warning;
            Text = text;
        }

        public WarningId Warning { get; private set; }

        public String Text { get; private set; }
    }
}

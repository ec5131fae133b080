/*
 * Holds the attribute strings of one key binding and formats them as display text.
 */
namespace nCrunch.VSAddIn.ContextMainMenu
{
    public class KeyBinding
    {
        private string _guid;
        private string _id;
        private string _editor;
        private string _modifier1;
        private string _key1;
        private string _modifier2;
        private string _key2;

        public string Guid
        {
            get { return this._guid; }
            set { this._guid = value; }
        }

        public string Id
        {
            get { return this._id; }
            set { this._id = value; }
        }

        public string Editor
        {
            get { return this._editor; }
            set { this._editor = value; }
        }

        public string Modifier1
        {
            get { return this._modifier1; }
            set { this._modifier1 = value; }
        }

        public string Key1
        {
            get { return this._key1; }
            set { this._key1 = value; }
        }

        public string Modifier2
        {
            get { return this._modifier2; }
            set { this._modifier2 = value; }
        }

        public string Key2
        {
            get { return this._key2; }
            set { this._key2 = value; }
        }

        public override string ToString()
        {
            // A second modifier adds its text plus a hyphen only when it is present.
            var firstTokenForModifier2 = string.IsNullOrEmpty(this.Modifier2) ? string.Empty : this.Modifier2 + "-";
            
            // The second chord is added only when a second modifier or key exists: Modifier2
            // "Shift" with Key2 "T" gives ", Shift-T", and Key2 "T" alone gives ", T".
            var tokenBetweenKey1Key2 = string.IsNullOrEmpty(firstTokenForModifier2) && string.IsNullOrEmpty(Up(this.Key2)) ?
                                                               string.Empty : ", " + firstTokenForModifier2 + Up(this.Key2);

            // Modifier1 is always followed by a hyphen, even when empty: Control with GRAVE and no
            // second chord gives "Control-`".
            var keyBindingValue = this.Modifier1 + "-" + Up(this.Key1) + tokenBetweenKey1Key2;

            return keyBindingValue;
        }

        /// <summary>
        /// Maps two key names to display text and passes all others through unchanged. Because
        /// Equals is called on the argument, a null Key1 or Key2 throws here.
        /// </summary>
        private string Up(string key)
        {
            if (key.Equals("GRAVE"))
                return @"`";

            if (key.Equals("KP_ADD"))
                return @"Keypad +";

            return key;
        }
    }
}

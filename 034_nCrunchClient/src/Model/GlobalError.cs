/*
 * Holds a named error message with an Id derived from its name and text.
 */
using System;

namespace nCrunch.Core.GlobalErrorHandling
{
    [Serializable]
    public partial class GlobalError
    {
        private string _id;
        private string _name;
        private string _text;

        /// <summary>
        /// _name and _text must be set first, since a null in either throws here. For example, the
        /// name "Build" gives "GlobalError_5" followed by its hash code, then the text's length and
        /// hash code.
        /// </summary>
        private void UpdateId()
        {
            var components = new string[5];
            components[0] = "GlobalError_";
            components[1] = _name.Length.ToString();
            components[2] = _name.GetHashCode().ToString();
            components[3] = _text.Length.ToString();
            components[4] = _text.GetHashCode().ToString();

            SetId(string.Concat(components));
        }

        public string Id => _id;

        private void SetId(string id)
        {
            _id = id;
        }

        public string Name => _name;

        private void SetName(string name)
        {
            _name = name;
        }

        public string Text => _text;

        private void SetText(string text)
        {
            _text = text;
        }
    }
}

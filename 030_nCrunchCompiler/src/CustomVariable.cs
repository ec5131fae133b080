using System;

namespace nCrunch.Compiler
{
    /// <summary>
    /// A name and value pair (a custom build property or environment variable), written in
    /// settings as "name=value".
    /// </summary>
    [Serializable]
    public class CustomVariable
    {
        public CustomVariable(string variableName, string value)
        {
            VariableName = variableName;
            Value = value;
        }

        public string VariableName { get; private set; }

        public string Value { get; private set; }

        public static CustomVariable FromString(string str)
        {
            var separator = str.IndexOf('=');
            return separator < 0 ? new CustomVariable(str, string.Empty) : new CustomVariable(str.Substring(0, separator), str.Substring(separator + 1));
        }

        public override string ToString()
        {
            return VariableName + "=" + Value;
        }
    }
}

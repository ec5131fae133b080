/*
 * Value identity of an engine mode: a name paired with an EngineModeScope. Equality and hashing
 * use both parts. ToString and FromString convert it to and from the text form "Name [Scope]".
 */
using System;

namespace nCrunch.Client.EngineModes
{
    [Serializable]
    public struct EngineModeId
    {
        public EngineModeId(string name, EngineModeScope scope)
        {
            Name = name;
            Scope = scope;
        }

        public string Name
        {
            get;
            private set;
        }

        public EngineModeScope Scope
        {
            get;
            private set;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (!(obj is EngineModeId))
                return false;

            var compare = (EngineModeId) obj;

            // Names are compared with string ==, which is ordinal and case-sensitive, so "Fast"
            // and "fast" are different ids.
            return compare.Name == Name && compare.Scope == Scope;
        }

        public override int GetHashCode()
        {
            // Combines both parts so that ids with the same name but different scopes usually hash
            // differently.
            return Name.GetHashCode() ^ Scope.GetHashCode();
        }

        public override string ToString()
        {
            // Produces the form FromString expects, the name followed by the scope's enum member
            // name in brackets.
            return $"{Name} [{Scope.ToString()}]";
        }

        /// <summary>
        /// Reverses ToString. For "A b [Xy]", with Xy as a scope name, the last " [" is at index 3,
        /// so the name is "A b" and the scope text is the 2 characters from index 5, "Xy". Using
        /// the last bracket keeps names that contain " [" intact.
        /// </summary>
        public static EngineModeId FromString(string str)
        {
            var lastIndexOfBracket = str.LastIndexOf(" [");
            var name = str.Substring(0, lastIndexOfBracket);
            var scope = str.Substring(lastIndexOfBracket + 2, str.Length - lastIndexOfBracket - 3);

            // Enum.Parse maps the scope text back to its member name, as ToString wrote it.
            return new EngineModeId(name, (EngineModeScope)Enum.Parse(typeof(EngineModeScope), scope));
        }
    }
}

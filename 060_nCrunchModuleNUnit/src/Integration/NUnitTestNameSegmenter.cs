/*
 * Expands full test names into their dotted prefixes. Each name is sliced into sections, and any
 * section with arguments is split into a name component and a parenthesised parameter component.
 * Each prefix is then emitted three ways: with parameters, without them, and without generic
 * arguments. A set removes duplicates across all input names before the list is returned.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using nCrunch.Common;

namespace nCrunch.Module.NUnit.Integration
{
    public class NUnitTestNameSegmenter
    {
        public IList<string> GetNameSegments(IEnumerable<string> testsToRun)
        {
            HashSet<string> nameSegments = new HashSet<string>();

            foreach (string testToRun in testsToRun)
            {
                IList<string> nameComponents = splitNameIntoComponentsConsideringParameters(testToRun);

                // If the components are A, B<T>, C and (1), then i=1 gives "A", i=2 gives "A.B<T>"
                // and "A.B", and i=3 gives "A.B<T>.C"; the joined prefix never includes the last
                // component, because joining stops before index i.
                for (int i = 0; i < nameComponents.Count; i++)
                {
                    string nameWithParameters = joinComponentsToFormName(nameComponents, i, true);

                    // i=0 joins nothing and yields an empty name, which is skipped.
                    if (nameWithParameters != string.Empty)
                    {
                        nameSegments.Add(nameWithParameters);

                        string nameWIthoutParameters = joinComponentsToFormName(nameComponents, i, false);

                        nameSegments.Add(nameWIthoutParameters);

                        string nameWithoutGenerics = StripGenerics(nameWIthoutParameters);

                        nameSegments.Add(nameWithoutGenerics);
                    }
                }
            }

            return nameSegments.ToList();
        }

        /// <summary>
        /// Drops every character from a '&lt;' up to the next '&gt;', including both brackets;
        /// after a '&lt;' with no closing '&gt;', the rest of the name is dropped. For example,
        /// "A.B&lt;T&gt;.C" becomes "A.B.C".
        /// </summary>
        public string StripGenerics(string testNameWithoutParameters)
        {
            StringBuilder nameWithoutGenerics = new StringBuilder(testNameWithoutParameters.Length);
            bool appendingGenerics = false;

            for (int i = 0; i < testNameWithoutParameters.Length; i++)
            {
                char c = testNameWithoutParameters[i];

                if (c == '<')
                {
                    appendingGenerics = true;
                }
                else if (c == '>') {
                    appendingGenerics = false;
                }
                else if (!appendingGenerics)
                {
                    nameWithoutGenerics.Append(c);
                }
            }

            return nameWithoutGenerics.ToString();
        }

        private static IList<string> splitNameIntoComponentsConsideringParameters(string test)
        {
            string[] testNameSections = TestNameSlicer.SliceTestNameIntoSections(test);
            List<string> nameComponents = new List<string>();

            foreach (string nameSection in testNameSections)
            {
                // Only the first '(' splits the section, so the parameter component keeps
                // everything from there to the end of the section, including any later
                // parentheses.
                int parameterStartIndex = nameSection.IndexOf('(');

                if (parameterStartIndex >= 0)
                {
                    string partOfNameBeforeParameters = nameSection.Substring(0, parameterStartIndex);

                    nameComponents.Add(partOfNameBeforeParameters);

                    string parameters = nameSection.Substring(parameterStartIndex, nameSection.Length - parameterStartIndex);

                    nameComponents.Add(parameters);
                }
                else
                {
                    nameComponents.Add(nameSection);
                }
            }

            return nameComponents;
        }

        /// <summary>
        /// Joins the components before index i with dots. A component starting with '(' is appended
        /// with no dot when parameters are wanted and is left out otherwise.
        /// </summary>
        private static string joinComponentsToFormName(IList<string> nameComponents, int i, bool joinParameterComponents)
        {
            string name = string.Empty;

            for (int j = 0; j < i; j++)
            {
                if (nameComponents[j].StartsWith("("))
                {
                    if (joinParameterComponents)
                    {
                        name += nameComponents[j];
                    }
                }
                else if (j == 0)
                {
                    name += nameComponents[j];
                }
                else
                {
                    name += "." + nameComponents[j];
                }
            }

            return name;
        }
    }
}

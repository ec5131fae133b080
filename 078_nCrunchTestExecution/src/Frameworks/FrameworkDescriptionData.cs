/*
 * Serializable holder pairing test framework descriptions keyed by name with a list of error
 * messages; the constructor stores both references as given, with no copying or null checks.
 */
using System;
using System.Collections.Generic;

namespace nCrunch.TestExecution.Frameworks
{
    [Serializable]
    public class FrameworkDescriptionData
    {
        public FrameworkDescriptionData(Dictionary<string, TestFrameworkDescription> descriptionsByName, List<string> errors)
        {
            Errors = errors;
            DescriptionsByName = descriptionsByName;
        }

        public Dictionary<string, TestFrameworkDescription> DescriptionsByName { get; private set; }
        public List<string> Errors { get; private set; }
    }
}

/*
 * Reported test with its name, namespace, pass flag and the resources it uses; the "Test Runner"
 * entry is handled apart from the other resource names.
 */
using System.Linq;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents
{
    public class CollectedTest
    {
        public string Name { get; set; }
        public bool IsPassing { get; set; }
        public string Namespace { get; set; }
        public string[] ExclusivelyUsesResources { get; set; }
        public string[] InclusivelyUsesResources { get; set; }

        /// <summary>
        /// Drops exact "Test Runner" entries; a null array gives an empty one, never null.
        /// </summary>
        public string[] InclusivelyUsesResourcesWithOutTestRunner
        {
            get
            {
                return InclusivelyUsesResources?.Where(i => i != "Test Runner").ToArray() ?? new string[0];
            }
        }

        public string[] ExclusivelyUsesResourcesWithOutTestRunner
        {
            get 
            {
                return ExclusivelyUsesResources?.Where(i => i != "Test Runner").ToArray() ?? new string[0];
            }
        }

        /// <summary>
        /// True only when the exclusive list contains "Test Runner"; a null list gives false.
        /// </summary>
        public bool HasSerialResource
        {
            get 
            {
                return ExclusivelyUsesResources?.Any(e => e.Equals("Test Runner")) == true;
            }
        }
    }
}

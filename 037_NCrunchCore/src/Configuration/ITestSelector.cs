/*
 * A comparable test filter that matches test names and serializes itself to XML.
 */
using System;
using nCrunch.Common;
using System.Xml.Linq;

namespace nCrunch.Core.Configuration
{
    public interface ITestSelector : IComparable
    {
        bool IsMatch(TestName testName);
        XElement SerializeToXml();
    }
}

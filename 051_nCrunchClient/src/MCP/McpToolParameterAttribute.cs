/*
 * Attaches a description to a tool parameter or property, along with a required flag and numeric
 * bounds. The bounds start at the full long range, from long.MinValue to long.MaxValue, until they
 * are set.
 */
using System;

namespace nCrunch.Client.MCP
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter, Inherited = true, AllowMultiple = false)]
    public class McpToolParameterAttribute : Attribute
    {
        public McpToolParameterAttribute(string description)
        {
            Description = description;
            Minimum = long.MinValue;
            Maximum = long.MaxValue;
        }

        public string Description { get; private set; }

        public bool IsRequired { get; set; }

        public long Minimum { get; set; }

        public long Maximum { get; set; }
    }
}

/*
 * An attribute for a tool's return value or a result property. The reflector writes its
 * Description into the output schema and, when IsNullable is set, also allows null.
 */
using System;

namespace nCrunch.Client.MCP;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.ReturnValue, AllowMultiple = false, Inherited = true)]
public class McpToolResultAttribute : Attribute
{
    public McpToolResultAttribute(string description)
    {
        Description = description;
    }

    public string Description { get; private set; }

    public bool IsNullable { get; set; }
}

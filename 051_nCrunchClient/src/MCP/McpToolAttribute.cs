/*
 * Marks a method as a tool and carries its description and behaviour hints. DestructiveHint starts
 * as true, so a tool must set it false explicitly to be declared non-destructive.
 */
using System;

namespace nCrunch.Client.MCP
{
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public class McpToolAttribute : Attribute
    {
        public McpToolAttribute(string description)
        {
            Description = description;
            DestructiveHint = true;
        }

        public bool ReadOnlyHint { get; set; }

        public bool DestructiveHint { get; set; }

        public bool IdempotentHint { get; set; }

        public string Description { get; private set; }
    }
}

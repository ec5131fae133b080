/*
 * JSON-serializable pair that names a source file by project name and project-relative path; tools
 * accept it as an alternative to an absolute path.
 */
using System;
using Newtonsoft.Json;

namespace nCrunch.Client.MCP
{
	[Serializable]
	public class McpRelativeFilePath
	{
		[JsonConstructor]
		public McpRelativeFilePath()
		{
		}

		[JsonProperty("projectName")]
		[McpToolResult("The exact name of the project containing the file")]
		public string ProjectName { get; set; }
		
		[JsonProperty("relativeFilePath")]
		[McpToolResult("The file path relative to the root of the project, for example: MyDir\\MyFile.cs")]
		public string RelativeFilePath { get; set; }
	}
}

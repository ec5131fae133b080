/*
 * Carries one build, analysis or project-load message as a JSON object for MCP tool results. The
 * copying constructor fills it from a ProjectBuildMessage, and the parameterless constructor lets
 * Newtonsoft.Json rebuild it from JSON. Each property has a camel-case JSON name and an
 * McpToolResult description, and three of them are marked as nullable.
 */
using System;
using Newtonsoft.Json;
using nCrunch.Client.Model;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Core;
using nCrunch.TaskRunner;
 
namespace nCrunch.Client.MCP
{
	[Serializable]
	public class McpBuildMessage
	{
		[JsonConstructor]
		public McpBuildMessage()
		{

		}

		/// <summary>
		/// Copies the position, text and note as they are, and turns the two path objects into
		/// absolute path strings.
		/// </summary>
		public McpBuildMessage(ProjectBuildMessage buildMessage)
		{
			LineNumber = buildMessage.LineNumber;
			ColumnNumber = buildMessage.ColumnNumber;
			MessageText = buildMessage.MessageText;
			// A message with no file or project path keeps null here, which matches the IsNullable
			// flag on the property.
			FilePath = buildMessage.FilePath?.AbsolutePath ?? null;
			ProjectFilePath = buildMessage.ProjectFilePath?.AbsolutePath ?? null;
			Note = buildMessage.Note;
		}

		[JsonProperty("lineNumber"), McpToolResult("Source line number for the project-load error, build/analysis error, or build warning")]
		public int LineNumber { get; set; }

		[JsonProperty("columnNumber"), McpToolResult("Source column number for the project-load error, build/analysis error, or build warning")]
		public int ColumnNumber { get; set; }

		[JsonProperty("messageText"), McpToolResult("Text of the project-load error, build/analysis error, or build warning")]
		public string MessageText { get; set; }

		[JsonProperty("filePath"), McpToolResult("Source file path associated with the project-load error, build/analysis error, or build warning", IsNullable = true)]
		public string FilePath { get; set; }

		[JsonProperty("projectFilePath"), McpToolResult("Project file associated with the project-load error, build/analysis error, or build warning", IsNullable = true)]
		public string ProjectFilePath { get; set; }

		[JsonProperty("note"), McpToolResult("Additional notes about the project-load error, build/analysis error, or build warning", IsNullable = true)]
		public string Note { get; set; }
	}
}

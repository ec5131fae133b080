/*
 * Reads a project JSON file as text and keeps its parsed JSON object.
 */
using Newtonsoft.Json.Linq;
using nCrunch.Common.IO;

namespace nCrunch.Compiler.ProjectJson
{
	public class ParsedProjectJson
	{
		private JObject jsonObject;

		public ParsedProjectJson(FilePath projectJsonPath)
		{
			string content = projectJsonPath.ReadContentAsString();
			// JObject.Parse throws if the content is malformed or its root is not an object.
			jsonObject = JObject.Parse(content);
		}
	}
}

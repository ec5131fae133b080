namespace JalsaLix.Model.Client
{
	using System.Collections.Generic;
	using System.IO;

	/// <summary>
	/// HTTP requests that return the response body, or null when no response came.
	/// </summary>
	public interface IWebActionService
	{
		byte[] HttpGet(string url, int timeout);

		byte[] HttpPost(string url, string postData, int timeout);

		byte[] HttpPostFile(string url, IDictionary<string, string> formValues, Stream file, int timeout);

		byte[] HttpPostForm(string url, IDictionary<string, string> formValues, int timeout);
	}
}

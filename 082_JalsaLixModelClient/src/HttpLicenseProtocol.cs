namespace JalsaLix.Model.Client
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;

	/// <summary>
	/// The licence protocol over HTTP: each request message (in its ToBinary form, base64) is posted
	/// as the form field "message" to &lt;server url&gt;/License/TryAllocate or /License/Poll, and
	/// the server answers with the response message in the same form. No answer gives null; an
	/// answer that is not exactly one response message throws.
	/// </summary>
	public class HttpLicenseProtocol : ILicenseProtocol
	{
		private const int _timeout = 15000;

		private readonly IWebActionService _webActionService;

		public HttpLicenseProtocol()
			: this(new WebActionService())
		{
		}

		public HttpLicenseProtocol(IWebActionService webActionService)
		{
			_webActionService = webActionService;
		}

		public LicenseTryAllocateResponseMessage QueryServer(string serverUserName, DateTime applicableLicensesStartDate, string productAuthenticationData, string serverUrl, bool leaseRequired, string machineName, string loginName)
		{
			var request = new LicenseTryAllocateRequestMessage(serverUserName, applicableLicensesStartDate, productAuthenticationData, leaseRequired, machineName, loginName);
			return post(serverUrl, "TryAllocate", request.ToBinary, LicenseTryAllocateResponseMessage.FromBinary);
		}

		public LicensePollResponseMessage PollServer(string serverUserName, string serverUrl, string machineName, string loginName)
		{
			var request = new LicensePollRequestMessage(serverUserName, machineName, loginName);
			return post(serverUrl, "Poll", request.ToBinary, LicensePollResponseMessage.FromBinary);
		}

		private T post<T>(string serverUrl, string action, Action<BinaryWriter> writeRequest, Func<BinaryReader, T> readResponse) where T : class
		{
			var requestData = new MemoryStream();
			using (var writer = new BinaryWriter(requestData))
			{
				writeRequest(writer);
			}

			var formValues = new Dictionary<string, string> { { "message", Convert.ToBase64String(requestData.ToArray()) } };
			var responseData = _webActionService.HttpPostForm(serverUrl.TrimEnd('/') + "/License/" + action, formValues, _timeout);
			if (responseData == null)
				return null;

			using (var reader = new BinaryReader(new MemoryStream(Convert.FromBase64String(Encoding.ASCII.GetString(responseData).Trim()))))
			{
				var response = readResponse(reader);
				if (reader.BaseStream.Position != reader.BaseStream.Length)
					throw new InvalidDataException("The license server's answer is not a " + typeof(T).Name);

				return response;
			}
		}
	}
}

/*
 * Turns the XML strings that NUnit sends for suite, test and output events into typed messages.
 * Create chooses a subclass from the element name at the start of the string. Attributes such as
 * fullname, id, result and type are read by substring search. Child elements such as failure,
 * output, reason and assertions are read from an XDocument that is parsed on first use. Each
 * property is computed on first read and cached on the message. Failures that carry a stack trace
 * are formatted as a message followed by the reindented trace.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.TestExecution;
using System.Linq;
using System.Xml.Linq;

namespace nCrunch.Module.NUnit3.Integration
{
	public abstract class NUnit3Message
	{
		private string _fullName;
		private string _id;
		protected string _messageXml;

		public static NUnit3Message Create(string messageXml)
		{
			// Matching uses the literal prefix, so text that begins with whitespace or an XML
			// declaration yields null.
			if (messageXml.StartsWith("<start-suite"))
				return new StartSuiteMessage(messageXml);

			if (messageXml.StartsWith("<test-suite"))
				return new EndSuiteMessage(messageXml);

			if (messageXml.StartsWith("<start-test"))
				return new StartTestMessage(messageXml);

			if (messageXml.StartsWith("<test-case"))
				return new EndTestMessage(messageXml);

			if (messageXml.StartsWith("<test-output"))
				return new TestOutputMessage(messageXml);

			return null;
		}

		protected NUnit3Message(string messageXml)
		{
			_messageXml = messageXml;
		}

		public string FullName
		{
			get
			{
				if (_fullName == null)
					_fullName = _messageXml.GetAllTextAfterSubstringUntilSubstring("fullname=\"", "\"");
				return _fullName;
			}
		}

		public string Id
		{
			get
			{
				if (_id == null)
					_id = _messageXml.GetAllTextAfterSubstringUntilSubstring("id=\"", "\"");
				return _id;
			}
		}

		protected string parseResult()
		{
			return _messageXml.GetAllTextAfterSubstringUntilSubstring("id=\"", "\"");
		}
	}

	public abstract class NUnit3ResultMessage : NUnit3Message
	{
		private string _result;
		private string _output;
		private string _failureMessage;
		private string _exceptionMessage;
		private string _inconclusiveMessage;
		private IList<NUnit3AssertionResult> _assertionResults;
		/// <summary>
		/// These flags record that parsing has run, because a null result is valid and cannot
		/// itself mark the cache.
		/// </summary>
		private bool _failuresParsed;
		private bool _outputParsed;
		private bool _inconclusiveReasonParsed;

		protected NUnit3ResultMessage(string messageXml)
			: base(messageXml)
		{
		}

		public string Result
		{
			get
			{
				if (_result == null)
					_result = _messageXml.GetAllTextAfterSubstringUntilSubstring("result=\"", "\"");
				return _result;
			}
		}

		public string FailureMessage
		{
			get
			{
				if (!_failuresParsed)
					parseFailureMessages();
				return _failureMessage;
			}
		}

		public string Output
		{
			get
			{
				if (!_outputParsed)
					parseOutput();
				return _output;
			}
		}

		public IList<NUnit3AssertionResult> AssertionResults
		{
			get
			{
				// The list is created before parsing starts, so this property never returns null,
				// only an empty list.
				if (_assertionResults == null)
					parseAssertionResults();
				return _assertionResults;
			}
		}

		public string ExceptionMessage
		{
			get
			{
				if (!_failuresParsed)
					parseFailureMessages();
				return _exceptionMessage;
			}
		}

		public string InconclusiveMessage
		{
			get
			{
				if (!_inconclusiveReasonParsed)
					parseInconclusiveReason();
				return _inconclusiveMessage;
			}
		}

		private XDocument _xml;
		private XDocument Xml
		{
			get
			{
				// A malformed message makes XDocument.Parse throw from whichever property first
				// needs the document.
				if (_xml == null)
					_xml = XDocument.Parse(_messageXml);
				return _xml;
			}
		}

		private void parseInconclusiveReason()
		{
			_inconclusiveReasonParsed = true;

			// Only direct children of the root are searched, and they are matched by local name.
			var reasonElement = Xml.Root.Elements().FirstOrDefault(e => e.Name.LocalName == "reason");
			if (reasonElement == null)
				return;

			var messageElement = reasonElement.Elements().FirstOrDefault(e => e.Name.LocalName == "message");
			if (messageElement == null)
				return;

			_inconclusiveMessage = messageElement.Value;
		}

		private void parseOutput()
		{
			_outputParsed = true;

			var outputElement = Xml.Root.Elements().FirstOrDefault(e => e.Name.LocalName == "output");
			if (outputElement == null)
				return;

			_output = outputElement.Value;
		}

		private void parseFailureMessages()
		{
			_failuresParsed = true;

			var failureElement = Xml.Root.Elements().FirstOrDefault(e => e.Name.LocalName == "failure");
			if (failureElement == null)
				return;

			var message = failureElement.Elements().FirstOrDefault(e => e.Name.LocalName == "message");
			var stacktrace = failureElement.Elements().FirstOrDefault(e => e.Name.LocalName == "stack-trace");

			// Without a stack trace, the text is treated as a plain failure message. With one, it
			// becomes the exception message, so at most one of the two is set.
			if (stacktrace == null)
			{
				if (message != null)
					_failureMessage = message.Value;
				return;
			}

			_exceptionMessage = fixUpExceptionString(message?.Value, stacktrace.Value);
	    }

		private string fixUpExceptionString(string message, string stackTrace)
		{
			if (stackTrace == null)
				return message;

			var fixedUpStackTrace = fixUpStackTrace(stackTrace);

			if (message == null || string.IsNullOrEmpty(message.Trim()))
				message = "AssertionException : Failure";

			return message + "\n" + fixedUpStackTrace;
		}

		private void parseAssertionResults()
		{
			_assertionResults = new List<NUnit3AssertionResult>();

			var assertionsElement = Xml.Root.Elements().FirstOrDefault(e => e.Name.LocalName == "assertions");
			if (assertionsElement == null)
				return;

			foreach (var assertionElement in assertionsElement.Elements("assertion"))
			{
				// These lookups use names without a namespace, unlike the root-level ones, and a
				// missing result attribute throws.
				var resultType = assertionElement.Attribute("result").Value;
				var message = assertionElement.Element("message")?.Value ?? string.Empty;
				var stackTrace = assertionElement.Element("stack-trace")?.Value;

				// Without a stack trace, the formatted exception is just the message text.
				_assertionResults.Add(new NUnit3AssertionResult(resultType, message, stackTrace, fixUpExceptionString(message, stackTrace)));
			}
		}

		private string fixUpStackTrace(string stacktrace)
		{
			// Each line has its leading whitespace removed and three spaces added, and the lines
			// are joined with \n. For example, "  at A()" becomes "   at A()".
			return stacktrace.SplitByLineEndings().Select(s => "   " + s.TrimStart()).JoinAsStrings("\n");
		}
	}

	public class TestOutputMessage : NUnit3Message
	{
		public TestOutputMessage(string messageXml)
			: base(messageXml)
		{
		}

		public string ParseOutputText()
		{
			var xml = _messageXml;
			// Root.Value joins all text inside the test-output element, including text of nested
			// elements.
			return XDocument.Parse(xml).Root.Value;
		}
	}

	public class StartSuiteMessage : NUnit3Message
	{
		public StartSuiteMessage(string messageXml)
			: base(messageXml)
		{
		}
	}

	public class EndSuiteMessage : NUnit3ResultMessage
	{
		private string _type;

		public EndSuiteMessage(string messageXml)
			: base(messageXml)
		{
		}

		public string Type
		{
			get
			{
				// The listener compares this value with "Assembly" to detect the end of the run.
				if (_type == null)
					_type = _messageXml.GetAllTextAfterSubstringUntilSubstring("type=\"", "\"");
				return _type;
			}
		}
	}

	public class StartTestMessage : NUnit3Message
	{
		public StartTestMessage(string messageXml)
			: base(messageXml)
		{
		}
	}

	public class EndTestMessage : NUnit3ResultMessage
	{
		public EndTestMessage(string messageXml)
			: base(messageXml)
		{
		}
	}
}

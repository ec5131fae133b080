// Part of the Gallio stand-in (see Runtime.cs): the test model (tests, steps, outcomes, metadata), filters, messages
// and the structured test log.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Gallio.Common.Collections;
using Gallio.Common.Markup;
using Gallio.Common.Markup.Tags;
using Gallio.Common.Reflection;
using Gallio.Model.Filters;
using Gallio.Model.Messages;

namespace Gallio.Model
{
	public enum TestStatus
	{
		Passed,
		Failed,
		Skipped,
		Inconclusive
	}

	/// <summary>
	/// This stub's outcome is a class holding only a status; Gallio's TestOutcome is a struct that
	/// also carries a category.
	/// </summary>
	public class TestOutcome
	{
		public TestOutcome(TestStatus status)
		{
			Status = status;
		}

		public TestStatus Status { get; private set; }
	}

	public class TestResult
	{
		public TestResult(TestOutcome outcome)
		{
			Outcome = outcome;
		}

		public TestOutcome Outcome { get; private set; }
	}

	public static class MetadataKeys
	{
		public const string Category = "Category";
		public const string IgnoreReason = "IgnoreReason";
		public const string PendingReason = "PendingReason";
		public const string TestKind = "TestKind";
	}

	public interface ITestDescriptor
	{
		string Id { get; }
		string Name { get; }
		ICodeElementInfo CodeElement { get; }
	}

	/// <summary>
	/// The test assemblies to run, and how their host is set up.
	/// </summary>
	public class TestPackage
	{
		private readonly List<FileInfo> _files = new List<FileInfo>();

		public IList<FileInfo> Files { get { return _files; } }
		public bool ShadowCopy { get; set; }
		public DirectoryInfo ApplicationBaseDirectory { get; set; }
		public DirectoryInfo WorkingDirectory { get; set; }
		public bool UseSynchronousMessaging { get; set; }

		public void AddFile(FileInfo file)
		{
			_files.Add(file);
		}
	}

	public class TestExplorationOptions
	{
	}

	public class TestExecutionOptions
	{
		/// <summary>
		/// Selects the test cases to run; without one, all run.
		/// </summary>
		public FilterSet<ITestDescriptor> FilterSet { get; set; }
		public bool SingleThreaded { get; set; }
	}

	public interface ITestDriver
	{
		/// <summary>
		/// Publishes a TestDiscoveredMessage for each test found in the code elements, each fixture before its tests.
		/// </summary>
		void Describe(IReflectionPolicy reflectionPolicy, IList<ICodeElementInfo> codeElements, TestExplorationOptions testExplorationOptions, Gallio.Common.Messaging.IMessageSink messageSink);
	}

	public interface ITestFrameworkManager
	{
		ITestDriver GetTestDriver(Gallio.Runtime.Logging.ILogger logger);
	}

	internal class TestFrameworkManager : ITestFrameworkManager
	{
		public ITestDriver GetTestDriver(Gallio.Runtime.Logging.ILogger logger)
		{
			return new TestDriver(logger);
		}
	}
}

namespace Gallio.Model.Schema
{
	/// <summary>
	/// A test: an assembly, a fixture (a type) or a test case (a method), with the tests it holds.
	/// </summary>
	public class TestData : ITestDescriptor
	{
		private readonly List<TestData> _children = new List<TestData>();

		public TestData(string id, string name, string fullName, ICodeElementInfo codeElement, bool isTestCase)
		{
			Id = id;
			Name = name;
			FullName = fullName;
			CodeElement = codeElement;
			IsTestCase = isTestCase;
			Metadata = new PropertyBag();
		}

		public string Id { get; private set; }
		public string Name { get; private set; }
		public string FullName { get; private set; }
		public ICodeElementInfo CodeElement { get; private set; }
		public CodeReference CodeReference { get { return CodeElement.CodeReference; } }
		public bool IsTestCase { get; private set; }
		public PropertyBag Metadata { get; private set; }
		public IList<TestData> Children { get { return _children; } }
	}

	public class TestStepData
	{
		public TestStepData(TestData test)
		{
			Id = test.Id;
			Name = test.Name;
			FullName = test.FullName;
			TestId = test.Id;
			IsPrimary = true;
		}

		public string Id { get; private set; }
		public string Name { get; private set; }
		public string FullName { get; private set; }
		public string TestId { get; private set; }
		public bool IsPrimary { get; private set; }
	}

	public class TestStepRun
	{
		public TestStepRun(TestStepData step)
		{
			Step = step;
			TestLog = new StructuredDocument();
			StartTime = DateTime.Now;
		}

		public TestStepData Step { get; private set; }
		public StructuredDocument TestLog { get; private set; }
		public TestResult Result { get; set; }
		public DateTime StartTime { get; private set; }
		public DateTime EndTime { get; set; }
	}
}

namespace Gallio.Model.Filters
{
	public abstract class Filter<T>
	{
		public abstract bool IsMatch(T value);
	}

	public class EqualityFilter<T> : Filter<T>
	{
		private readonly T _comparand;

		public EqualityFilter(T comparand)
		{
			_comparand = comparand;
		}

		public override bool IsMatch(T value)
		{
			return Equals(_comparand, value);
		}
	}

	public class OrFilter<T> : Filter<T>
	{
		private readonly Filter<T>[] _filters;

		public OrFilter(IEnumerable<Filter<T>> filters)
		{
			_filters = filters.ToArray();
		}

		public override bool IsMatch(T value)
		{
			return _filters.Any(f => f.IsMatch(value));
		}
	}

	public class IdFilter<T> : Filter<T> where T : ITestDescriptor
	{
		private readonly Filter<string> _valueFilter;

		public IdFilter(Filter<string> valueFilter)
		{
			_valueFilter = valueFilter;
		}

		public override bool IsMatch(T value)
		{
			return _valueFilter.IsMatch(value.Id);
		}
	}

	/// <summary>
	/// This stub holds only an include filter and Evaluate returns a bool; Gallio's FilterSet also
	/// takes exclude filters, and its Evaluate returns a FilterSetResult of included, excluded or
	/// unmatched.
	/// </summary>
	public class FilterSet<T>
	{
		private readonly Filter<T> _includeFilter;

		public FilterSet(Filter<T> includeFilter)
		{
			_includeFilter = includeFilter;
		}

		public bool Evaluate(T value)
		{
			return _includeFilter.IsMatch(value);
		}
	}
}

namespace Gallio.Model.Messages
{
	[Serializable]
	public abstract class Message
	{
	}
}

namespace Gallio.Model.Messages.Exploration
{
	public class TestDiscoveredMessage : Message
	{
		public TestDiscoveredMessage(Gallio.Model.Schema.TestData test)
		{
			Test = test;
		}

		public Gallio.Model.Schema.TestData Test { get; private set; }

		public override string ToString()
		{
			return "Test discovered: " + Test.FullName;
		}
	}
}

namespace Gallio.Common.Messaging
{
	public interface IMessageSink
	{
		void Publish(Message message);
	}
}

namespace Gallio.Common.Collections
{
	/// <summary>
	/// Metadata of a test: each key holds one or more values.
	/// </summary>
	public class PropertyBag : IEnumerable<KeyValuePair<string, IList<string>>>
	{
		private readonly Dictionary<string, IList<string>> _values = new Dictionary<string, IList<string>>();

		public void Add(string key, string value)
		{
			IList<string> values;
			if (!_values.TryGetValue(key, out values))
				_values[key] = values = new List<string>();
			values.Add(value);
		}

		public bool ContainsKey(string key)
		{
			return _values.ContainsKey(key);
		}

		public IEnumerator<KeyValuePair<string, IList<string>>> GetEnumerator()
		{
			return _values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}

namespace Gallio.Common.Markup
{
	/// <summary>
	/// A test step's log: named streams (console output, failures, ...) of text.
	/// </summary>
	public class StructuredDocument
	{
		private readonly List<StructuredStream> _streams = new List<StructuredStream>();

		public IList<StructuredStream> Streams { get { return _streams; } }

		public StructuredStream GetStream(string streamName)
		{
			return _streams.FirstOrDefault(s => s.Name == streamName);
		}

		public StructuredStream GetOrAddStream(string streamName)
		{
			var stream = GetStream(streamName);
			if (stream == null)
				_streams.Add(stream = new StructuredStream(streamName));
			return stream;
		}

		public override string ToString()
		{
			var text = new StringBuilder();
			foreach (var stream in _streams.Where(s => s.Body.Contents.Count > 0))
				text.Append("*** ").Append(stream.Name).AppendLine(" ***").AppendLine(string.Join(Environment.NewLine, stream.Body.Contents));
			return text.ToString();
		}
	}

	public class StructuredStream
	{
		public StructuredStream(string name)
		{
			Name = name;
			Body = new BodyTag();
		}

		public string Name { get; private set; }
		public BodyTag Body { get; private set; }
	}
}

namespace Gallio.Common.Markup.Tags
{
	public abstract class Tag
	{
	}

	public class BodyTag : Tag
	{
		private readonly List<Tag> _contents = new List<Tag>();

		public IList<Tag> Contents { get { return _contents; } }
	}

	public class TextTag : Tag
	{
		public TextTag(string text)
		{
			Text = text;
		}

		public string Text { get; private set; }

		public override string ToString()
		{
			return Text;
		}
	}
}

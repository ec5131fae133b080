using System;
using System.Collections.Generic;
using System.Reflection;

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
	/// <summary>
	/// The data capturers registered for custom data types, by the type id the instrumentation
	/// passes to NCrunchLogCustom. Capturers are created in the test process on first use.
	/// </summary>
	[Serializable]
	public class RdiRuntimeDataCapturerSet
	{
		private readonly List<Registration> _registrations;

		[NonSerialized]
		private Dictionary<ulong, IRdiDataCapturer> _capturersByTypeId;

		public RdiRuntimeDataCapturerSet(int capacity)
		{
			_registrations = new List<Registration>(capacity);
		}

		public void AddDataCapturer(ulong typeId, string assemblyFilePath, string typeName)
		{
			_registrations.Add(new Registration { TypeId = typeId, AssemblyFilePath = assemblyFilePath, TypeName = typeName });
		}

		/// <summary>
		/// Null when no capturer is registered for the type id.
		/// </summary>
		public IRdiDataCapturer GetDataCapturer(ulong typeId)
		{
			lock (_registrations)
			{
				if (_capturersByTypeId == null)
					_capturersByTypeId = new Dictionary<ulong, IRdiDataCapturer>();

				IRdiDataCapturer capturer;
				if (_capturersByTypeId.TryGetValue(typeId, out capturer))
					return capturer;

				foreach (var registration in _registrations)
				{
					if (registration.TypeId != typeId)
						continue;

					var capturerType = Assembly.LoadFrom(registration.AssemblyFilePath).GetType(registration.TypeName, true);
					capturer = (IRdiDataCapturer)Activator.CreateInstance(capturerType);
					break;
				}

				_capturersByTypeId[typeId] = capturer;
				return capturer;
			}
		}

		[Serializable]
		private class Registration
		{
			public ulong TypeId;
			public string AssemblyFilePath;
			public string TypeName;
		}
	}
}

/*
 * Shared event announcing that a configuration file was saved. It is keyed by the file's path and
 * remembers which container saved it, so that container can ignore its own notice.
 */
using System;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.Core.Configuration
{
	public class ConfigFileUpdatedEvent : SharedEvent
	{
		private FilePath _configFilePath;

		/// <summary>
		/// Not serialized, so once the event is serialized the origin is lost, and
		/// EventOriginatedFromContainer returns false for any non-null container.
		/// </summary>
		[NonSerialized]
		private ConfigContainer _origin;

		public ConfigFileUpdatedEvent(FilePath configFilePath, ConfigContainer origin)
		{
			_origin = origin;
			_configFilePath = configFilePath;
		}

		public override object Key
		{
			get { return _configFilePath; }
		}

		public bool EventOriginatedFromContainer(ConfigContainer container)
		{
			return ReferenceEquals(_origin, container);
		}

		protected override string GetEventSummary()
		{
			if (_configFilePath == null)
				return null;
			return _configFilePath.ToString();
		}
	}
}

/*
 * Lazily yields the package entries nested under every target whose name matches
 * case-insensitively, reading targets from an object taken out of Json.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using Newtonsoft.Json.Linq;

namespace nCrunch.Core.BuildManagement
{
	[Serializable]
	public partial class ProjectAssetsJson
	{
		private IEnumerable<JToken> PackagePropertiesForTarget(string targetName) {
			var targets = (JObject)Json[k.gt(2137046601)];

			foreach (JProperty target in targets.Children())
			{
				if (!target.Name.CompareCaseInsensitive(targetName))
					continue;

				// A JProperty's child is its value object, whose properties are the packages.
				foreach (var targetValue in target.Children())
					foreach (JProperty package in targetValue.Children())
						yield return package;
			}
		}
	}
}

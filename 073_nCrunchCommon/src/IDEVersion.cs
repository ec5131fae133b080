namespace nCrunch.Common
{
	/// <summary>
	/// Most values are the IDE's major version number; RIDER and NotApplicable sit outside that
	/// range.
	/// </summary>
	public enum IDEVersion
	{
#pragma warning disable 1591
		VS2010 = 10,
		VS2012 = 11,
		VS2013 = 12,
		VS2015 = 14,
		VS2017 = 15,
		VS2019 = 16,
		VS2022 = 17,
        VS2026 = 18,
        RIDER = 100,
		NotApplicable = 9999,

		// Placeholders resolved to an installed version before a build engine is chosen (BuildEngineId
		// refuses them); they sit above 100, outside the version range.
		VSLatest = 1000,
		Default = 1001
#pragma warning restore 1591
	}
}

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
		Default = 1001,

		// Other names callers use for the same versions.
		VisualStudio_2010 = VS2010,
		VisualStudio_2011 = VS2012,
		// The old numbering: the 2011 and 2012 builds are VS 11 and 12 (BuildEngines loads MSBuild 12.0 for it).
		VisualStudio_2012 = VS2013,
		Visual_Studio_2012 = VS2012,
		VisualStudio2012 = VS2012,
		Visual_Studio_2013 = VS2013,
		VisualStudio_2014 = VS2015,
		Visual_Studio_2015 = VS2015,
		VisualStudio_2017 = VS2017,
		Visual_Studio_2017 = VS2017,
		IDE2017_3 = VS2017,
		VisualStudio_2019 = VS2019,
		Visual_Studio_2019 = VS2019,
		VisualStudio2019 = VS2019,
		VisualStudio_2022 = VS2022,
		Visual_Studio_2022 = VS2022,
		VisualStudio2022 = VS2022,
		VisualStudio_2026 = VS2026,
		VisualStudio2026_Preview = VS2026,
		VSEarliest = VS2010,
		CurrentVersion = VSLatest,
		IDEVersion2015 = VS2015,
		Dev11 = VS2012,
		IDE2022 = VS2022,
		Rider = RIDER,
		Rider20181 = RIDER,
		Unknown = NotApplicable
#pragma warning restore 1591
	}
}

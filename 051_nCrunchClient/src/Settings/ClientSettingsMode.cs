namespace nCrunch.Client.Settings
{
	/// <summary>
	/// The three modes in which a client can hold its settings.
	/// </summary>
	public enum ClientSettingsMode
	{
		Primary,
		Secondary,
		ReadOnly,

		// The names callers use for these modes: the IDE's block is the primary one, watching the
		// settings files and telling the other blocks of changes; an engine hosting process follows
		// it; the console tool and an engine told not to save settings only read the files.
		Normal = Primary,
		Regular = Primary,
		VisualStudioExtension = Primary,
		ExecutionHost = Secondary,
		ExecutionHostNoConfigSave = ReadOnly,
		ConsoleTool = ReadOnly
	}
}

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
	}
}

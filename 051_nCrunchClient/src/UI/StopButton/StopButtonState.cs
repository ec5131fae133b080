/*
 * Three states; Active and Cancel are aliases sharing the values of CanStop and CanKill.
 */
namespace nCrunch.Client.UI.StopButton
{
	public enum StopButtonState
	{
		Disabled,
		CanStop,
		CanKill,

		Active = CanStop, Cancel = CanKill
	}
}

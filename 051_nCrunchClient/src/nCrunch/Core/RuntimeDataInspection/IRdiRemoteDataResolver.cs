namespace nCrunch.Core.RuntimeDataInspection
{
	/// <summary>
	/// A resolver that requests runtime data from the grid node that recorded it.
	/// </summary>
	public interface IRdiRemoteDataResolver : IRdiDataResolver
	{
	}
}

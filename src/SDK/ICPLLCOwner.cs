/*
 * The program that owns the SDK devices and their UI lists, as the host hands it in.
 */
namespace SOLNOTEC.SDK
{
	/// <summary>
	/// The owner of SDK devices and extensions; the host program implements it.
	/// </summary>
	public interface ICPLLCOwner
	{
	}
}

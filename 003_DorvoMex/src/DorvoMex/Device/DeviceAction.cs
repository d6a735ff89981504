/*
 * Names two device actions, STATE (0) and DATA (1), ordered as DataType's.
 */
namespace DorvoMex.Device
{
	public enum DeviceAction
	{
		STATE,
		DATA
	}
}

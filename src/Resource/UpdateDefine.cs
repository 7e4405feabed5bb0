/*
 * Declares network, version and connection-state enums and a parameterless finish callback type.
 */
namespace Resource
{
	public enum NetworkType
	{
		LAN,
		WAN,
	}

	public enum VersionType
	{
		ReleaseFTP,
		ReleaseCDN,
		CopyRight,
		Stable,
		DebugWAN2LAN,
		DebugLAN2LAN,
	}

	public enum NetworkState
	{
		IsDisconnect,
		Enable,
	}

	public delegate void UpdateFinishCallback();
}

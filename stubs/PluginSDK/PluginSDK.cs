// Stand-in for the platform SDK (a sign-in and analytics service, not rebuilt): Init answers success
// on the next frame through NxSyvemexSDKInit; record points and other calls are logged.
using System;
using UnityEngine;

namespace PluginSDK
{
	public class NxSDKInterfaceInit
	{
		private static NxSDKInterfaceInit _instance;

		public static NxSDKInterfaceInit Instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = new NxSDKInterfaceInit();
				}
				return _instance;
			}
		}

		public void Init()
		{
			Debug.Log("[SDK] Init");
			NxSyvemexSDKInit.Instance.initPending = true;
		}

		public bool isAllowReadWrite()
		{
			return true;
		}

		public string GetDeviceId()
		{
			return Environment.MachineName;
		}

		public void syveMexInvokeMethod(string method, string json)
		{
			Debug.Log(string.Format("[SDK] {0} {1}", method, json));
		}

		public void PlayVideo(string path)
		{
			Debug.Log("[SDK] PlayVideo " + path);
		}
	}

	// Receives the SDK's answers, as the native plug-in's message target does.
	public class NxSyvemexSDKInit : MonoBehaviour
	{
		private static NxSyvemexSDKInit _instance;

		public Action onInitSuccess;
		public Action<string> onInitFailed;
		internal bool initPending;

		public static NxSyvemexSDKInit Instance
		{
			get
			{
				if (_instance == null)
				{
					GameObject go = new GameObject("NxSyvemexSDKInit");
					DontDestroyOnLoad(go);
					_instance = go.AddComponent<NxSyvemexSDKInit>();
				}
				return _instance;
			}
		}

		void Update()
		{
			if (initPending)
			{
				initPending = false;
				if (onInitSuccess != null)
				{
					onInitSuccess();
				}
			}
		}
	}
}

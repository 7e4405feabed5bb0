/*
 * Runs the startup update flow: it reads build settings from a bundled config, then either
 * requests game data over the network (WAN) or continues at once (LAN), and then starts one of
 * three coroutines. The full update compares local and server version info, downloads asset-list
 * changes through AssetListManager and writes the new version and asset-list files. The local
 * update builds the file dictionaries from the streaming asset list, and the no-update path only
 * loads the channel flag. Every path ends by calling the callback given to OnStart. On failure, a
 * network error view lets the user retry StartUpdate or quit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using LitJson;
using PluginSDK;

namespace Resource
{
	/// <summary>
	/// Drives the startup update. The request flags are shared between the callback passed to
	/// RequestHttpGameData and FixedUpdate, which resends the request if no answer arrives.
	/// </summary>
	public class AppUpdateManager : UpdateManager
	{
		/// <summary>
		/// PlayerPrefs keys used by the one-time cleanup in StartUpdate.
		/// </summary>
		const string ApkCodeVersion = "ApkCodeVersion";
		const string AssetListUpdateSucFlag = "AssetListUpdateSucFlag";
		const string AssetListType = "AssetListType";
		/// <summary>
		/// Raising this above the value stored under ApkCodeVersion makes the next StartUpdate run
		/// clear the saved list flags and decompressed files once.
		/// </summary>
		public const int intApkCodeVersion = 1;  

		/// <summary>
		/// Suffixes appended to a file name to build the per-file PlayerPrefs keys written by
		/// AddFileKey.
		/// </summary>
		const string __fileInfo__ = "__fileInfo__";
		const string __md5__ = "__md5__";
		const string __restype__ = "__restype__";

		/// <summary>
		/// Set once the first answer is handled, so any later or duplicate answer is ignored.
		/// </summary>
		bool bRequestFinish = false;
		/// <summary>
		/// True only while a WAN request is outstanding; FixedUpdate uses it to decide whether to
		/// count toward a timeout.
		/// </summary>
		bool bRequest = false;
		/// <summary>
		/// Seconds since the last request was sent, advanced in FixedUpdate.
		/// </summary>
		float countTick = 0f;
		public AppUpdateManager() : base()
		{

		}

		UpdateFinishCallback OnStartCallback = null;
		public override void OnStart(UpdateFinishCallback callback)
		{
			OnStartCallback = callback;
			if (islocalPackage == false)
			{
				// apk_config must hold at least five ';'-separated fields in this order: build
				// time, server type, version type, update flag and SDK flag. Line breaks are
				// removed before splitting.
				TextAsset mTextAsset = Resources.Load("apk_config", typeof(TextAsset)) as TextAsset;
				string[] mLine = mTextAsset.text.Replace("\r\n", string.Empty).Split(';');
				string buildtime = mLine[0];
				string servertype = mLine[1];
				string versiontype = mLine[2];
				string isUpdate = mLine[3];
				string isUseSDK = mLine[4];
				Resources.UnloadAsset(mTextAsset);

				buildTime = buildtime;
				// Only the exact lowercase text "true" turns a flag on. Any other text, such as
				// "True", leaves it false.
				AppUpdateManager.isUpdate = (isUpdate == "true");
				AppUpdateManager.isUseSDK = (isUseSDK == "true");
				AppUpdateManager.networkType = (servertype == "wan") ? NetworkType.WAN : NetworkType.LAN;
				AppUpdateManager.versionType = dicVersionType[versiontype];
			}
			
			if (Application.platform == RuntimePlatform.IPhonePlayer && isServerInit == false)
			{
				
			}
			else
			{
				// Runs on every platform except an iPhone build where isServerInit is false.
				ApplicationStart.SDkInit();
			}
            
			Debugger.Log(string.Format("----ApplicationStart---- buildTime:{0}  networkType:{1}  versionType:{2}  isUpdate:{3}  isUseSDK:{4} deviceModel:{5}",
				buildTime, networkType, versionType, isUpdate, isUseSDK, SystemInfo.deviceModel));


			m_updateStateMVo.m_updateState = UpdateState.Connecting;
			// The delegate runs after the process view is initialised. On WAN it sends the HTTP
			// request and arms the timeout; on LAN it calls OnInitBackAction directly.
			UpdateProcessView.Init(m_updateStateMVo,
				delegate()
			{
				if (networkType == NetworkType.WAN)
				{
					bRequestFinish = false;
					bRequest = true;
					countTick = 0f;
					RequestHttpGameData(OnInitBackAction);
				}
				else
				{
					bRequestFinish = false;
					bRequest = false;
					OnInitBackAction();
				}
			}, null);

		}

		/// <summary>
		/// The single entry point after the init request. It picks StartUpdate (update on, server
		/// init), StartLocalUpdate (update on, no server init) or StartNoUpdate, and each one ends
		/// by calling the OnStart callback if it is set.
		/// </summary>
		void OnInitBackAction()
		{
			// A timed-out request is sent again while the first one may still answer, so this
			// latch makes sure only one coroutine starts.
			if (bRequestFinish)
			{
				Debugger.Log("Platform Interface URL Request Already Handle, Ignore");
				return;
			}

			bRequestFinish = true;
			bRequest = false;
			if (isUpdate)
			{
				if (isServerInit)
				{
					StartCoroutine(StartUpdate(
						delegate ()
						{
							if (OnStartCallback != null)
							{
								OnStartCallback();
							}
						}));
				}
				else
				{
					StartCoroutine(StartLocalUpdate(
						delegate ()
						{
							if (OnStartCallback != null)
							{
								OnStartCallback();
							}
						}));
				}
			}
			else
			{
				StartCoroutine(StartNoUpdate(
					delegate ()
					{
						if (OnStartCallback != null)
						{
							OnStartCallback();
						}
					}));
			}
		}

		private void FixedUpdate()
		{
			// Counts only in server-init mode while a request is pending and unanswered.
			if (isServerInit && bRequest && !bRequestFinish)
			{
				countTick += Time.fixedDeltaTime;
				// Resends after more than 10 seconds. With the default 0.02 s fixed step that is
				// about 500 physics steps, and countTick restarts from zero each time.
				if (countTick > 10f)
				{
					Debugger.Log("Platform Interface URL Request Time Out, Re Request");
					countTick = 0f;
					RequestHttpGameData(OnInitBackAction);
				}
			}
		}

		UpdateFinishCallback RestartCallback;
		/// <summary>
		/// Called when the user picks retry on the error view. It reruns the full update with the
		/// callback saved from the last StartUpdate call.
		/// </summary>
		void RestartUpdate()
		{
			Debugger.LogError("---Net Select ReStart Update---");
			StartCoroutine(StartUpdate(RestartCallback));
		}

		IEnumerator StartUpdate(UpdateFinishCallback callback)
		{
			// Saved so that OnNetSelect can restart this coroutine with the same completion
			// callback.
			RestartCallback = callback;

			if (versionType != VersionType.DebugLAN2LAN)
			{
				// Waits one frame at a time while the device reports no reachability. As soon as
				// any connection is reported the state becomes Enable and the loop ends. The
				// DebugLAN2LAN build skips the check entirely.
				while (m_networkState == NetworkState.IsDisconnect)
				{
					if (Application.internetReachability == NetworkReachability.NotReachable)
					{
						Debugger.Log("---network is disconnect---");
						yield return m_networkState;
					}
					else
					{
						m_networkState = NetworkState.Enable;
					}
				}
			}
			else
			{
				m_networkState = NetworkState.Enable;
			}

			yield return StartCoroutine(ChannelConfig.LoadChannelFlag());


			// A missing key reads as 0, so a fresh install or an older build runs this cleanup
			// once. The new value is stored at the end, so later starts skip it.
			int apkCodeVersion = PlayerPrefs.GetInt(ApkCodeVersion, 0);
			if (apkCodeVersion < intApkCodeVersion)
			{
				Debugger.Log(string.Format("====old apkCodeVersion: {0}  new apkCodeVersion: {1} ====", apkCodeVersion, intApkCodeVersion));
				PlayerPrefs.DeleteKey(AssetListType);
				PlayerPrefs.DeleteKey(AssetListUpdateSucFlag);

				string versionFiledecompressLocalPath = ResourcePath.GetDecompressPath(versionFileName);
				if (File.Exists(versionFiledecompressLocalPath))
				{
					File.Delete(versionFiledecompressLocalPath);
				}
				string assetListdecompressLocalPath = ResourcePath.GetDecompressPath(assetListFileName);
				if (File.Exists(assetListdecompressLocalPath))
				{
					File.Delete(assetListdecompressLocalPath);
				}
				// Re-registers each extra local file in PlayerPrefs through AddFileKey after the
				// list flags are cleared. This is skipped when the dictionary is null.
				Dictionary<string, UpdateFileInfo> localExtraFileDic = AssetListManager.LocalExtraFilesDic;
				if (localExtraFileDic != null)
				{
					Dictionary<string, UpdateFileInfo>.Enumerator enu = localExtraFileDic.GetEnumerator();
					while (enu.MoveNext())
					{
						UpdateFileInfo file = enu.Current.Value;
						AddFileKey(file);
					}
				}
				PlayerPrefs.SetInt(ApkCodeVersion, intApkCodeVersion);
			}

			m_updateStateMVo.m_updateState = UpdateState.Start;
			VersionInfo localVersionInfo = new VersionInfo();
			AssetBundleFileInfo localVersionFile = new AssetBundleFileInfo(versionFileName, true, false);
			yield return StartCoroutine(ReadLocalVersionInfo(localVersionFile, localVersionInfo));

			VersionInfo serverVersionInfo = new VersionInfo();
			AssetBundleFileInfo serverVersionFile = new AssetBundleFileInfo(versionFileName, true, true);
			yield return StartCoroutine(ReadServerVersionInfo(serverVersionFile, serverVersionInfo));


			// The local and server version types are read from PlayerPrefs, which the two version
			// reads above have just run against.
			int localversiontype = PlayerPrefs.GetInt(LocalVersionType, 0);
			int serverversiontype = PlayerPrefs.GetInt(ServerVersionType, 0);
			Debugger.Log(string.Format("=============local version type: {0}  server version type:{1}=======", 
				localversiontype, serverversiontype));
			// Downloads when the version types differ, or when the APK versions match and the
			// server asset version is newer. Example: local apk 3/asset 10 with server apk 3/asset
			// 12 downloads. Server apk 4/asset 12 goes to the else branch instead.
			if (localversiontype != serverversiontype
				|| (serverVersionInfo.assetVersion > localVersionInfo.assetVersion && serverVersionInfo.apkVersion == localVersionInfo.apkVersion))
			{
				if(localversiontype == serverversiontype)
				{
					Debugger.Log("=======apk version same, assert Version not same=======");
				}
				else
				{
					Debugger.Log("=======asset type not same=======");
				}
				
				AssetBundleFileInfo serverAssetFile = new AssetBundleFileInfo(assetListFileName, true, true);
				yield return StartCoroutine(CompareAssetFileListAndDownload(serverAssetFile));
				
				
				Debugger.Log(string.Format("=======AssetListManager.isAssetListUpdateSuc: {0}=======", AssetListManager.isAssetListUpdateSuc));
				// The list was not yet marked successful, so a complete download is treated as a
				// first install.
				if (!AssetListManager.isAssetListUpdateSuc)
				{
					if (AssetListManager.Instance.CheckAllUpdateComplete())
					{
						// A null type list or more than one type counts as a full-package
						// download, which writes the server version and asset-list files and marks
						// the list done. A single type only logs.
						if(AssetListManager.AssetListUpdateType == null || AssetListManager.AssetListUpdateType.Count > 1)
						{
							Debugger.Log("=======First Full Package Download Resource Download Finish=======");
							
							// Written only after CheckAllUpdateComplete passes, so the stored
							// version and asset list change only once every download has finished.
							UpdateManager.CreateFile(ResourcePath.GetDecompressPath(versionFileName), serverVersionFile.bytes);
							UpdateManager.CreateFile(ResourcePath.GetDecompressPath(assetListFileName), serverAssetFile.bytes);
							
							if (!AssetListManager.isAssetListUpdateSuc)
							{
								AssetListManager.SetAssetListLoadDone();
							}
						}
						else
						{
							Debugger.Log("=======First Package Resource Download Finish=======");	
						}
					}
					else
					{
						// The CDN from the init response is added to the error report. GetCDN
						// returns an empty string if the response has none.
						string strLog = "Plugin Update Failed CDN:" + GetCDN();
						PluginErrorUpload.Instance.UploadError(strLog, "====Plugin Update Failed====");
						
						NetErrorView.Instance.ShowNetErrorView("리소스 다운실패, 네트워크를 확인해주세요.", OnNetSelect, "다시 연결", "게임 종료");
						// Stops here without calling the callback. The flow goes on only through
						// OnNetSelect (retry) or ends when the user quits.
						yield break;
					}
				}
				else
				{
					// The list was already marked successful, so any complete download replaces
					// the stored files.
					if (AssetListManager.Instance.CheckAllUpdateComplete())
					{
						UpdateManager.CreateFile(ResourcePath.GetDecompressPath(versionFileName), serverVersionFile.bytes);
						UpdateManager.CreateFile(ResourcePath.GetDecompressPath(assetListFileName), serverAssetFile.bytes);
						if (!AssetListManager.isAssetListUpdateSuc)
						{
							AssetListManager.SetAssetListLoadDone();
						}
					}
					else
					{
						string strLog = "Plugin Update Failed CDN:" + GetCDN();
						PluginErrorUpload.Instance.UploadError(strLog, "====Plugin Update Failed====");
						
						NetErrorView.Instance.ShowNetErrorView("리소스 다운실패, 네트워크를 확인해주세요.", OnNetSelect, "다시 연결", "게임 종료");
						yield break;
					}
				}
			}
			else
			{
				Debugger.Log("=======apk version not same or aseest version same=======");
				Debugger.Log(string.Format("=======AssetListManager.isAssetListUpdateSuc: {0}=======", AssetListManager.isAssetListUpdateSuc));
				
				// A server apkVersion of 0 is treated as a failed or invalid version read, and the
				// user is sent to the retry/quit view.
				if (serverVersionInfo.apkVersion == 0)
				{
					string strLog = "Plugin Update Failed CDN:" + GetCDN();
					PluginErrorUpload.Instance.UploadError(strLog, "====Plugin Update Failed====");
					
					NetErrorView.Instance.ShowNetErrorView("서버 버전정보 오류, 고객센터로 연락하세요.", OnNetSelect, "다시 연결", "게임 종료");
					yield break;
				}
				else if (serverVersionInfo.apkVersion > localVersionInfo.apkVersion)
				{
					NetErrorView.Instance.ShowNetErrorView("客户端版本太低，请联系客服重新下载安装包", OnApkUpdate, "확인", "게임 종료");
					yield break;
				}
				else if (!AssetListManager.isAssetListUpdateSuc)
				{
					AssetBundleFileInfo serverAssetFile = new AssetBundleFileInfo(assetListFileName, true, true);
					yield return StartCoroutine(CompareAssetFileListAndDownload(serverAssetFile));
					
					if (AssetListManager.Instance.CheckAllUpdateComplete())
					{
						if(AssetListManager.AssetListUpdateType == null || AssetListManager.AssetListUpdateType.Count > 1)
						{
							Debugger.Log("=======First Full Package Download Resource Download Finish=======");
							
							UpdateManager.CreateFile(ResourcePath.GetDecompressPath(versionFileName), serverVersionFile.bytes);
							UpdateManager.CreateFile(ResourcePath.GetDecompressPath(assetListFileName), serverAssetFile.bytes);
							
							if (!AssetListManager.isAssetListUpdateSuc)
							{
								AssetListManager.SetAssetListLoadDone();
							}
						}
						else
						{
							Debugger.Log("=======First Package Resource Download Finish=======");	
						}
					}
					else
					{
						string strLog = "Plugin Update Failed CDN:" + GetCDN();
						PluginErrorUpload.Instance.UploadError(strLog, "====Plugin Update Failed====");
						
						NetErrorView.Instance.ShowNetErrorView("리소스 다운실패, 네트워크를 확인해주세요.", OnNetSelect, "다시 연결", "게임 종료");
						yield break;
					}
				}
					
			}

			// Published for other users of the base class only after every branch above has passed
			// without yield break.
			m_localVersionInfo = localVersionInfo;
			m_curVersionInfo = serverVersionInfo;
			m_updateStateMVo.m_updateState = UpdateState.UpdateEnd;
			
			// Unix time in whole seconds. Convert.ToInt64 rounds the fractional seconds to the
			// nearest value.
			TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
			String time = Convert.ToInt64(ts.TotalSeconds).ToString();
			JsonData data = new JsonData();
			data["type"] = "CheckResourcesEnd";
			data["time"] = time;
			data["deviceId"] = NxSDKInterfaceInit.Instance.GetDeviceId();
			NxSDKInterfaceInit.Instance.syveMexInvokeMethod("RecordPoint", data.ToJson());
			
			// Runs only on success. The failure paths end with yield break before reaching it.
			callback();

		}

		/// <summary>
		/// Used when updating is turned off. It only waits for network and loads the channel flag,
		/// with no version or asset checks.
		/// </summary>
		IEnumerator StartNoUpdate(UpdateFinishCallback callback)
		{
			if (versionType != VersionType.DebugLAN2LAN)
			{
				while (m_networkState == NetworkState.IsDisconnect)
				{
					if (Application.internetReachability == NetworkReachability.NotReachable)
					{
						Debugger.Log("---network is disconnect---");
						yield return m_networkState;
					}
					else
					{
						m_networkState = NetworkState.Enable;
					}
				}
			}
			else
			{
				m_networkState = NetworkState.Enable;
			}

			yield return StartCoroutine(ChannelConfig.LoadChannelFlag());
			callback();
		}

		/// <summary>
		/// Update path without server init: no server requests are made, and the file dictionaries
		/// are built from the streaming asset list.
		/// </summary>
		IEnumerator StartLocalUpdate(UpdateFinishCallback callback)
		{
			if (versionType != VersionType.DebugLAN2LAN)
			{
				while (m_networkState == NetworkState.IsDisconnect)
				{
					if (Application.internetReachability == NetworkReachability.NotReachable)
					{
						Debugger.Log("---network is disconnect---");
						yield return m_networkState;
					}
					else
					{
						m_networkState = NetworkState.Enable;
					}
				}
			}
			else
			{
				m_networkState = NetworkState.Enable;
			}

			m_updateStateMVo.m_updateState = UpdateState.Start;
			VersionInfo localVersionInfo = new VersionInfo();
			AssetBundleFileInfo localVersionFile = new AssetBundleFileInfo(versionFileName, true, false);
			yield return StartCoroutine(ReadLocalVersionInfo(localVersionFile, localVersionInfo));

			VersionInfo serverVersionInfo = new VersionInfo();
			AssetBundleFileInfo serverVersionFile = new AssetBundleFileInfo(versionFileName, true, true); 
			// The server version file is read through ReadLocalVersionInfo, like the local one.
			yield return StartCoroutine(ReadLocalVersionInfo(serverVersionFile, serverVersionInfo));


			string streamingAssetListPath = ResourcePath.GetStreamPath(assetListFileName);
			AssetBundleFileInfo localAssetFile = new AssetBundleFileInfo(assetListFileName, true, false);
			// Loads the asset list bundled in StreamingAssets and parses it into a
			// name-to-file-info dictionary. The asset is unloaded once its text has been taken.
			yield return StartCoroutine(Download(streamingAssetListPath, localAssetFile, null, false, true, false));
			Dictionary<string, UpdateFileInfo> localFilesDic = GetAllFileInfo((localAssetFile.obj as TextAsset).text);
			localAssetFile.Unload(true);

			AssetBundleFileInfo serverAssetFile = new AssetBundleFileInfo(assetListFileName, true, false);
			// The "server" list uses the same streaming path, so both dictionaries are parsed from
			// the same bundled file.
			yield return StartCoroutine(Download(streamingAssetListPath, serverAssetFile, null, false, true, false));
			Dictionary<string, UpdateFileInfo> serverFilesDic = GetAllFileInfo((serverAssetFile.obj as TextAsset).text);
			serverAssetFile.Unload(true);

			// AssetListManager gets both dictionaries before StartSetAssetListType runs, so the
			// type setup sees them.
			AssetListManager.Instance.SetFilesDic(localFilesDic, serverFilesDic);
			yield return StartCoroutine(AssetListManager.Instance.StartSetAssetListType(localFilesDic));

			m_localVersionInfo = localVersionInfo;
			m_curVersionInfo = serverVersionInfo;
			m_updateStateMVo.m_updateState = UpdateState.UpdateEnd;
			
			TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
			String time = Convert.ToInt64(ts.TotalSeconds).ToString();
			JsonData data = new JsonData();
			data["type"] = "CheckResourcesEnd";
			data["time"] = time;
			data["deviceId"] = NxSDKInterfaceInit.Instance.GetDeviceId();
			NxSDKInterfaceInit.Instance.syveMexInvokeMethod("RecordPoint", data.ToJson());

			callback();
		}


		/// <summary>
		/// Quits on Android or iPhone whichever button is pressed. On other platforms it does
		/// nothing.
		/// </summary>
		private void OnApkUpdate(bool bValue)
		{
			if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
			{
				Application.Quit();
			}
		}

		/// <summary>
		/// True means retry the full update. False closes the error view and quits on mobile; in
		/// the editor or on desktop only the view is closed.
		/// </summary>
		private void OnNetSelect(bool bValue)
		{
			if (bValue)
			{
				RestartUpdate();
			}
			else
			{
				NetErrorView.Instance.Destroy();
	            
				if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
				{
					Application.Quit();
				}
			}
		}


		#region ===============服务器init===============

		/// <summary>
		/// Static loader for the init file in StreamingAssets. It must finish before OnStart,
		/// because it sets isServerInit and the init URLs that OnStart and FixedUpdate depend on.
		/// </summary>
		public static IEnumerator LoadInitConfig()
		{
			Debugger.Log("---load StreamingAssets init file---");
			string initFilePath = string.Format("{0}/{1}.txt", ChannelConfig.streamingPath, ResourcePath.GetHashFileName(initUrlFileName));

			string initUrlText = string.Empty;
			if (Application.platform == RuntimePlatform.IPhonePlayer)
			{
				string filePath = initFilePath.Substring("file://".Length);
				initUrlText = File.ReadAllText(filePath);
			}
			else
			{
				WWW initUrlwww = new WWW(initFilePath);
				yield return initUrlwww;
				if (!string.IsNullOrEmpty(initUrlwww.error))
				{
					Debugger.LogError(string.Format("Load Init Url File Failed: {0}", initUrlwww.error));
					initUrlwww.Dispose();
					// Returns without parsing on a load error, so the static fields keep their
					// previous values.
					yield break;
				}
				initUrlText = initUrlwww.text;
				initUrlwww.Dispose();
			}

			//解析本地数据文件
			string[] urls = initUrlText.Split(new string[] { "\n" }, System.StringSplitOptions.RemoveEmptyEntries);
			// Expects at least five non-empty lines in this order: first URL, backup URL, a date,
			// the allowed day count, and the init mode. Fewer lines cause an index error.
			initFirstUrl = urls[0].Trim(new char[] { '\r', '\n', '\t' });
			initBackUrl = urls[1].Trim(new char[] { '\r', '\n', '\t' });
			initUrlTime = urls[2].Trim(new char[] { '\r', '\n', '\t' });
			overTimeDay = int.Parse(urls[3].Trim(new char[] { '\r', '\n', '\t' }));
			isServerInit = ("server" == urls[4].Trim(new char[] { '\r', '\n', '\t' }));
			Debugger.Log(string.Format("------use server init -----:{0}", isServerInit));
			Debugger.Log(string.Format("------init url Time-----:{0}", initUrlTime));
			Debugger.Log(string.Format("------init over Time-----:{0}", overTimeDay));
			Debugger.Log(string.Format("------http first init url-----:{0}", initFirstUrl));
			Debugger.Log(string.Format("------http back init url-----:{0}", initBackUrl));

			System.DateTime past = System.Convert.ToDateTime(initUrlTime);
			System.DateTime now = DateTime.Now;

			TimeSpan span = now.Subtract(past);
			// Days counts whole days and drops the fraction toward zero. For example, 7 days and
			// 20 hours counts as 7.
			int dayDiff = span.Days;
			// If the stored date is more than overTimeDay days away, in either direction, server
			// init is forced on with the backup URL. For example, a date 10 days old with
			// overTimeDay 7 switches. Otherwise, on iPhone with server init, the init parameters
			// are marked for encryption.
			if (dayDiff > overTimeDay || dayDiff < -overTimeDay)
			{
				isServerInit = true;
				initFirstUrl = initBackUrl;
				Debugger.Log(string.Format("------dayDiff: {0}, change http first init url-----:{1}", dayDiff, initFirstUrl));
			}
			else if (Application.platform == RuntimePlatform.IPhonePlayer && isServerInit)
			{
				isEncryptInitParams = true;
			}

			yield return 0;
		}
		#endregion

		/// <summary>
		/// Reads data.CDN from the last init response for error logs. It returns an empty string
		/// when there is no response or either key is missing.
		/// </summary>
		private string GetCDN()
		{
			string sCDN = string.Empty;
			JsonData jsonData = UpdateManager.jsonData;
			if (jsonData != null)
			{
				IDictionary jsonObject = jsonData as IDictionary;
				if (jsonObject.Contains("data"))
				{
					IDictionary dataObjct = jsonData["data"];
					if (dataObjct.Contains("CDN"))
					{
						sCDN = dataObjct["CDN"].ToString();
					}
				}
			}
			return sCDN;
		}
        
		/// <summary>
		/// Stores one colon-joined record of name, md5, size, type, update flag and sort id. It
		/// also stores the md5 alone and sets the resource type to 0, each under the file name plus
		/// a suffix.
		/// </summary>
		void AddFileKey(UpdateFileInfo file)
		{
			string strFileInfo = string.Format("{0}:{1}:{2}:{3}:{4}:{5}", file.name, file.md5, file.size, file.type, file.updateFlag, file.sortId);

			PlayerPrefs.SetString(file.name + __fileInfo__, strFileInfo);
			PlayerPrefs.SetString(file.name + __md5__, file.md5);
			PlayerPrefs.SetInt(file.name + __restype__, 0);
		}
	}
}

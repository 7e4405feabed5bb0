/*
 * Decides which asset bundles must be downloaded by comparing server and local file lists, with
 * download progress and setup state kept in PlayerPrefs. StartSetAssetListType runs once before
 * setup is marked done. It probes which file types can be loaded from the streaming path and saves
 * them as a priority type list. GetDownloadList then builds the full list, or only the priority
 * types while exactly one type is saved, and records the chosen files. CheckAllUpdateComplete
 * checks those files against the files on disk and the md5 values in PlayerPrefs. Load callbacks
 * store each loaded server file's md5 so later comparisons treat it as current.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using UnityEngine;
using Object = UnityEngine.Object;
using Resource;

namespace Resource
{
	public class AssetListManager : MonoBehaviour
	{
		#region PlayerPrefs string define

		/// <summary>
		/// Each key holds global state. Per-file state uses the file name plus the __fileInfo__,
		/// __md5__ or __restype__ suffix.
		/// </summary>
		private const string AssetListUpdateSucFlag = "AssetListUpdateSucFlag";
		private const string AssetListExtraArr = "AssetListExtraArr";
		private const string AssetListType = "AssetListType";
		private const string __fileInfo__ = "__fileInfo__";
		private const string __md5__ = "__md5__";
		private const string __restype__ = "__restype__";

		#endregion

		private static string[] m_specialAssetList = new string[] { 
		"Assembly-CSharp.assetbundle",//要么直接下载, 要么删除assetlist整个重新下载
		};
		
		private static AssetListManager instance = null;
		public static AssetListManager Instance
		{
			get
			{
				if (null == instance)
				{
					GameObject go = new GameObject("AssetListManager");
					DontDestroyOnLoad(go);
					instance = go.AddComponent<AssetListManager>();
				}
				return instance;
			}
		}
		
		/// <summary>
		/// Both dictionaries are keyed by file name and set through SetFilesDic. Every list and
		/// completion check reads them.
		/// </summary>
		public static Dictionary<string, UpdateFileInfo> localFilesDic;
		public static Dictionary<string, UpdateFileInfo> serverFilesDic;

		//保存LocalAssetKeyDict
		private static Dictionary<string, UpdateFileInfo> m_localExtraFilesDic;
		/// <summary>
		/// Parses the '|'-joined entries of AssetListExtraArr. Each entry is split on ':'; with
		/// exactly 4 fields the last two values default to 0, otherwise fields 4 and 5 are parsed
		/// too. The result is cached after the first build, but the PlayerPrefs key is checked
		/// first, so the property returns null once the key is deleted. A non-numeric field makes
		/// int.Parse throw.
		/// </summary>
		public static Dictionary<string, UpdateFileInfo> LocalExtraFilesDic
		{
			get
			{
				if (PlayerPrefs.HasKey(AssetListExtraArr))
				{
					if (null == m_localExtraFilesDic)
					{
						//index:path:md5:size:type
						string[] dataArr = GetAssetListStrArr();
						if (null == dataArr || dataArr.Length <= 0)
							return null;
						
						m_localExtraFilesDic = new Dictionary<string, UpdateFileInfo>();
						for (int i = 0; i < dataArr.Length; i++)
						{
							string[] temp = dataArr[i].Split(':');
							if (4 == temp.Length)
							{
								m_localExtraFilesDic[temp[0]] = new UpdateFileInfo(temp[0], temp[1], int.Parse(temp[2]), int.Parse(temp[3]), 0, 0);
							}
							else
							{
								m_localExtraFilesDic[temp[0]] = new UpdateFileInfo(temp[0], temp[1], int.Parse(temp[2]), int.Parse(temp[3]), int.Parse(temp[4]), int.Parse(temp[5]));
							}
						}
					}
					return m_localExtraFilesDic;
				}
				else
				{
					return null;
				}
			}
		}
		
		//获取资源表初始化是否完成标识
		public static bool isAssetListUpdateSuc
		{
			get{return PlayerPrefs.HasKey(AssetListUpdateSucFlag);}
		}

		private static List<int> m_assetListUpdateType;
		/// <summary>
		/// Reads '|'-separated type ids, so "1|3" gives [1, 3], and caches the list. If any part
		/// fails to convert, including an empty stored string, the cache is cleared and null is
		/// returned. Like the property above, it returns null whenever the key is absent, even if a
		/// list is cached.
		/// </summary>
		public static List<int> AssetListUpdateType
		{
			get
			{
				if (PlayerPrefs.HasKey(AssetListType))
				{
					if (null == m_assetListUpdateType)
					{
						char joinSplit = '|';
						//保存下载标识
						string[] splitArr = PlayerPrefs.GetString(AssetListType).Split(joinSplit);
						
						if (null == splitArr || splitArr.Length <= 0)
							return null;
						m_assetListUpdateType = new List<int>();
						for (int i = 0; i < splitArr.Length; i++)
						{
							try
							{
								m_assetListUpdateType.Add(System.Convert.ToInt32(splitArr[i]));
							}
							catch (System.Exception err)
							{
								Debugger.LogError(err.ToString());
								m_assetListUpdateType = null;
								return null;
							}
						}
					}
					return m_assetListUpdateType;
				}
				else
				{
					return null;
				}
			}
		}

		public void SetFilesDic(Dictionary<string, UpdateFileInfo> _localFilesDic, Dictionary<string, UpdateFileInfo> _serverFilesDic)
		{
			localFilesDic = _localFilesDic;
			serverFilesDic = _serverFilesDic;
		}

		/// <summary>
		/// Runs only before setup is marked done, when no type list is saved and a local dictionary
		/// is supplied. For each type, it tries to load one of that type's bundles from the
		/// streaming path without writing a file. On success the type is added; on failure the type
		/// goes to dontUpdateType, so its other files are skipped. Files matching
		/// m_specialAssetList are never probed. The list is assigned to the cache directly and
		/// saved at the end.
		/// </summary>
		public IEnumerator StartSetAssetListType(Dictionary<string, UpdateFileInfo> _localFilesDic)
		{
			if (!isAssetListUpdateSuc && null == AssetListUpdateType && null != _localFilesDic)
			{
				Debugger.Log(string.Format("===StartSetAssetListType Success==="));
				List<int> dontUpdateType = new List<int>();
				m_assetListUpdateType = new List<int>();
				Dictionary<string, UpdateFileInfo>.Enumerator localFilesEnu = _localFilesDic.GetEnumerator();
				while (localFilesEnu.MoveNext())
				{
					UpdateFileInfo file = localFilesEnu.Current.Value;
					if (!m_assetListUpdateType.Contains(file.type))
					{
						string assetName = file.name.Replace(".assetbundle", string.Empty);
						string streamingAssetPath = ResourcePath.GetStreamPath(assetName);
						bool isdownload = true;
						for (int i = 0; i < m_specialAssetList.Length; i++)
						{
							if (file.name.Contains(m_specialAssetList[i]))
							{
								isdownload = false;//要么直接下载, 要么删除assetlist整个重新下载
							}
						}
						if (dontUpdateType.Contains(file.type))
						{
							isdownload = false;
						}
						
						if (!isdownload)
							continue;

						AssetBundleFileInfo localAssetFile = new AssetBundleFileInfo(assetName, true, false);
						yield return StartCoroutine(Download(streamingAssetPath, localAssetFile, null, false, true, false));
						
						if (null != localAssetFile.bundle)
						{
							Debugger.Log(string.Format("===Add AssetListType===: {0}", file.type));
							// Unload(true) also frees the loaded assets; the bundle only proved
							// that the type is present.
							localAssetFile.Unload(true);
							m_assetListUpdateType.Add(file.type);
						}
						else
						{
							dontUpdateType.Add(file.type);
						}
					}
				}

				SetAssetListTypeList(m_assetListUpdateType);
			}
			else
			{
				Debugger.Log(string.Format("===StartSetAssetListType Failed===: isAssetListUpdateSuc:{0} AssetListUpdateType:{1} _localFilesDic:{2}", 
				                           isAssetListUpdateSuc, null == AssetListUpdateType, !(null == _localFilesDic)
				                           ));
			}
		}

		/// <summary>
		/// Runs UpdateManager's download as a nested coroutine on this MonoBehaviour, so callers
		/// can yield on it.
		/// </summary>
		public IEnumerator Download(string url, AssetBundleFileInfo fileInfo, Action<AssetBundleFileInfo> callback = null, bool isWriteFile = true, bool isCreateBundle = true, 
		                            bool isUnloadBundle = true)
		{
			yield return StartCoroutine(UpdateManager.Instance.Download(url, fileInfo, callback, isWriteFile, isCreateBundle, isUnloadBundle));
		}

		/// <summary>
		/// Saves the ids joined by '|', so [1, 3, 5] is stored as "1|3|5". An empty or null list is
		/// not saved, which leaves AssetListUpdateType null on a later read. sb1 is used only for
		/// the log line.
		/// </summary>
		public void SetAssetListTypeList(List<int> typeList)
		{
			if (null == typeList || typeList.Count <= 0)
			{
				Debugger.Log(string.Format("=======(typeList is null) || (typeList.Count <= 0)=======:"));
				return;
			}
			char joinSplit = '|';
			StringBuilder sb = new StringBuilder();
			int i = 0;
			for (; i < typeList.Count; i++)
			{
				sb.Append(typeList[i]);
				if (i != typeList.Count - 1)
				{
					sb.Append(joinSplit);
				}
			}
			StringBuilder sb1 = new StringBuilder();
			for (int a = 0; a < typeList.Count; a++)
			{
				sb1.Append(typeList[a]).Append(",");
			}
			Debugger.Log(string.Format("=======SetAssetListType=======:" + sb1.ToString()));
			try
			{
				PlayerPrefs.SetString(AssetListType, sb.ToString());
			}
			catch (System.Exception err)
			{
				Debugger.LogError(err.ToString());
			}
		}
		
		/// <summary>
		/// Only paths present in serverFilesDic are recorded. Its stored md5 is then the server's,
		/// which GetAllDownloadList and AssetbundleUpdateComplete compare against.
		/// </summary>
		public void AddAssetListStr(string path)
		{
			if (null != serverFilesDic && serverFilesDic.ContainsKey(path))
			{
				UpdateFileInfo file = serverFilesDic[path];
				AddFileKey(file);
			}
		}
		
		private void SetAssetListStrArr(string[] strArr)
		{
			if (strArr.Length <= 0)
				return;
			
			char joinSplit = '|';
			try
			{
				PlayerPrefs.SetString(AssetListExtraArr, string.Join(joinSplit.ToString(), strArr));
			}
			catch (System.Exception err)
			{
				Debugger.LogError(err.ToString());
			}
		}
		
		private void AddFileKey(UpdateFileInfo file)
		{
			//index:path:md5:size:type:updateFlag:sortId
			string md5info = string.Format("{0}:{1}:{2}:{3}:{4}:{5}", 
			                               file.name, file.md5, file.size, file.type, file.updateFlag, file.sortId);
			
			PlayerPrefs.SetString(file.name + __fileInfo__, md5info);
			PlayerPrefs.SetString(file.name + __md5__, file.md5);
			// A restype of 0 keeps the file eligible for download lists. Files whose restype is
			// not 0 are never queued.
			PlayerPrefs.SetInt(file.name + __restype__, 0); //放到本地文件 0 放在downloadPath 1 放在循坏目录
		}
		
		/// <summary>
		/// Recreates m_downListFileDic, which both list builders fill and CheckAllUpdateComplete
		/// reads, so call this method before those. The full list is used once setup is done, when
		/// no type list exists, or when more than one type is saved. Otherwise only the
		/// priority-type list is built.
		/// </summary>
		public List<UpdateFileInfo> GetDownloadList(out int totalUpdateSize)
		{
			List<UpdateFileInfo> hasUpdateFileList = new List<UpdateFileInfo>();
			totalUpdateSize = 0;
			
			m_downListFileDic = new Dictionary<string, UpdateFileInfo>();
			if (isAssetListUpdateSuc || null == AssetListUpdateType || AssetListUpdateType.Count > 1)
			{
				Debugger.Log(string.Format("-----------------GetAllDownloadList-----------------------"));
				hasUpdateFileList = GetAllDownloadList(out totalUpdateSize);
			}
			else
			{
				Debugger.Log(string.Format("-----------------GetFirstDownloadList-----------------"));
				hasUpdateFileList = GetFirstDownloadList(out totalUpdateSize);
			}
			StringBuilder sb1 = new StringBuilder();
			if (null != AssetListUpdateType)
			{
				for (int a = 0; a < AssetListUpdateType.Count; a++)
				{
					sb1.Append(AssetListUpdateType[a]).Append(",");
				}
			}
			Debugger.Log(string.Format("GetDownloadList: isGetAll:{0} count:{1} type:{2}", 
			                       isAssetListUpdateSuc || null == AssetListUpdateType, hasUpdateFileList.Count, sb1.ToString()));
			return hasUpdateFileList;
		}

		private static Dictionary<string, UpdateFileInfo> m_downListFileDic;

		/// <summary>
		/// For each server file, a stored md5 decides on its own: a differing value queues the
		/// file. Without a stored md5, the file is queued if it is missing from localFilesDic or
		/// its local md5 differs. For example, a stored "a" against a server "b" queues the file
		/// and adds its size to totalUpdateSize. Both dictionaries must be set, or an empty list is
		/// returned.
		/// </summary>
		public List<UpdateFileInfo> GetAllDownloadList(out int totalUpdateSize)
		{
			List<UpdateFileInfo> hasUpdateFileList = new List<UpdateFileInfo>();
			totalUpdateSize = 0;
			
			if (null == localFilesDic || null == serverFilesDic)
				return hasUpdateFileList;

			Dictionary<string, UpdateFileInfo>.Enumerator serverFilesEnu = serverFilesDic.GetEnumerator();
			while (serverFilesEnu.MoveNext())
			{
				bool isDownload = false;
				UpdateFileInfo file = serverFilesEnu.Current.Value;
				string localMd5 = PlayerPrefs.GetString(file.name + __md5__, string.Empty);//用PlayerPrefs记录, 下载中, md5为新
				if (!string.IsNullOrEmpty(localMd5))
				{
					if (localMd5 != file.md5)
					{
						isDownload = true;
					}
				}
				else
				{
					if (localFilesDic.ContainsKey(file.name))
					{
						if (localFilesDic[file.name].md5 != file.md5)
						{
							isDownload = true;
						}
					}
					else
					{
						isDownload = true;
					}
				}
				
				if (isDownload)
				{
					int restype = PlayerPrefs.GetInt(file.name + __restype__, 0);
					if (0 == restype)
					{
						m_downListFileDic[file.name] = file;
						hasUpdateFileList.Add(file);
						totalUpdateSize += file.size;
					}
				}
			}
			return hasUpdateFileList;
		}

		/// <summary>
		/// Expects serverFilesDic, localFilesDic, AssetListUpdateType and m_downListFileDic to be
		/// non-null; GetDownloadList only routes here with a saved type list. The first pass always
		/// queues files whose stored md5 differs. Without a stored md5, it considers only files
		/// whose server type is in the priority list.
		/// </summary>
		public List<UpdateFileInfo> GetFirstDownloadList(out int totalUpdateSize)
		{
			List<UpdateFileInfo> hasUpdateFileList = new List<UpdateFileInfo>();
			totalUpdateSize = 0;

			Dictionary<string, UpdateFileInfo>.Enumerator serverFilesEnu = serverFilesDic.GetEnumerator();
			while (serverFilesEnu.MoveNext())
			{
				KeyValuePair<string, UpdateFileInfo> fileKeyValue = serverFilesEnu.Current;
				UpdateFileInfo serverFile = fileKeyValue.Value;
				bool isDownload = false;
				string localMd5 = PlayerPrefs.GetString(serverFile.name + __md5__, string.Empty);//用PlayerPrefs记录, 下载中, md5为新
				if (!string.IsNullOrEmpty(localMd5))
				{
					if (localMd5 != serverFile.md5)
					{
						isDownload = true;
					}
				}
				else if (AssetListUpdateType.Contains(serverFile.type))//优先更新
				{
					if (localFilesDic.ContainsKey(serverFile.name))
					{
						if (localFilesDic[serverFile.name].md5 != serverFile.md5)//md5地址不同, 直接下载
						{
							isDownload = true;
						}
						else if (localFilesDic[serverFile.name].md5 == serverFile.md5 && 
						         (localFilesDic[serverFile.name].type == serverFile.type) && 
						         localFilesDic[serverFile.name].updateFlag != 0)//检查更新失败, 上次文件下载id覆盖了这次serverFile.type, 下载审核资源时拿到的数据
						{
							// Same md5 and same type, but a non-zero local updateFlag still forces
							// a download.
							isDownload = true;
						}
						else if (localFilesDic[serverFile.name].md5 == serverFile.md5 && 
							     (localFilesDic[serverFile.name].type!= serverFile.type))//检查更新失败, Start时拿到的id                                                                                     
						{
							isDownload = true;
						}
					}
					else
					{
						isDownload = true;
					}
				}

				if (isDownload)
				{
					int restype = PlayerPrefs.GetInt(serverFile.name + __restype__, 0);
					if (0 == restype)
					{
						m_downListFileDic[serverFile.name] = serverFile;
						hasUpdateFileList.Add(serverFile);
						totalUpdateSize += serverFile.size;
					}
				}
			}

			//localFilesDic中, 与serverFilesDic有md5不同的项, 从serverFilesDic中取出filesToUpdate
			Dictionary<string, UpdateFileInfo>.Enumerator localFilesEnu = localFilesDic.GetEnumerator();
			// The second pass filters by the local type instead of the server type. It catches
			// files whose local entry is a priority type while the server entry is not. Files
			// already queued are skipped, so nothing is added twice.
			while (localFilesEnu.MoveNext())
			{
				UpdateFileInfo localFile = localFilesEnu.Current.Value;
				UpdateFileInfo serverFile = null;
				bool isDownload = false;

				if (!AssetListUpdateType.Contains(localFile.type))//优先更新
					continue;
				
				if (!m_downListFileDic.ContainsKey(localFile.name) && serverFilesDic.ContainsKey(localFile.name))
				{
					serverFile = serverFilesDic[localFile.name];
					string localMd5 = PlayerPrefs.GetString(localFile.name + __md5__, string.Empty);//用PlayerPrefs记录, 下载中, md5为新
					if (!string.IsNullOrEmpty(localMd5))
					{
						if (localMd5 != serverFile.md5)
						{
							isDownload = true;
						}
					}
					else if (serverFile.md5 != localFile.md5)//md5地址不同, 直接下载
					{
						isDownload = true;
					}
					else if (serverFile.md5 == localFile.md5 && 
						     localFile.updateFlag != 0)//检查更新失败, 上次文件下载id覆盖了这次serverFile.type, 下载审核资源时拿到的数据
					{
						isDownload = true;
					}
				}

				if (isDownload && serverFile != null)
				{
					int restype = PlayerPrefs.GetInt(localFile.name + __restype__, 0);
					if (0 == restype)
					{
						m_downListFileDic[serverFile.name] = serverFile;
						hasUpdateFileList.Add(serverFile);
						totalUpdateSize += serverFile.size;
					}
				}
			}
			return hasUpdateFileList;
		}

		//检查是否全部下载成功
		public bool CheckAllUpdateComplete()
		{
			// With a server list present, every queued file must pass AssetbundleUpdateComplete,
			// and an empty queue counts as complete. With no server list, only an existing empty
			// queue returns true. A queue that was never built returns false.
			if (null != m_downListFileDic && null != serverFilesDic && serverFilesDic.Count > 0)
			{
				bool allComplete = true;
				Dictionary<string, UpdateFileInfo>.Enumerator downListFilesEnu = m_downListFileDic.GetEnumerator();
				while (downListFilesEnu.MoveNext())
				{
					UpdateFileInfo file = downListFilesEnu.Current.Value;
					if (!AssetbundleUpdateComplete(file.name, file.md5))
					{
						allComplete = false;
						break;
					}
				}
				return allComplete;
			}
			else if (null != m_downListFileDic && m_downListFileDic.Count <= 0)
			{
				return true;
			}

			return false;
		}
		
		/// <summary>
		/// A file counts as updated only when it exists under ResourcePath.localPath and its stored
		/// md5, empty if never recorded, equals the given md5. It always returns false while the
		/// server list is null or empty.
		/// </summary>
		public bool AssetbundleUpdateComplete(string path, string md5)
		{
			if (null != serverFilesDic && serverFilesDic.Count > 0)
			{
				string localMd5 = PlayerPrefs.GetString(path + __md5__);
				string localFile = string.Format("{0}{1}", ResourcePath.localPath, path);
				if (!File.Exists(localFile))
				{
					Debugger.Log(string.Format("Dont Exists AssetBundle:{0}, file {1}, localFile.md5 {2}", 
					                           localFile, !File.Exists(localFile), localMd5));
					return false;
				}
				else if (localMd5 != md5)
				{
					Debugger.Log(string.Format("AssetBundle md5 error: {0}, LocalFile.md5 {1}, md5 {2}", 
					                           localFile, localMd5, md5));
					return false;
				}
				else
				{
					return true;
				}
			}

			return false;
		}

		private static string[] GetAssetListStrArr()
		{
			//join分隔符
			char joinSplit = '|';

			if (PlayerPrefs.HasKey(AssetListExtraArr))
			{
				return PlayerPrefs.GetString(AssetListExtraArr).Split(joinSplit);
			}

			return null;
		}
		
		/// <summary>
		/// Only the three global keys are deleted; the per-file md5, info and restype keys stay.
		/// The next run therefore repeats type probing and setup but keeps the recorded file state.
		/// </summary>
		public static void ClearAssetListPlayerPrefs()
		{
			//资源列表文件初始化完成
			if (PlayerPrefs.HasKey(AssetListUpdateSucFlag))
			{
				PlayerPrefs.DeleteKey(AssetListUpdateSucFlag);
			}
			//以下操作也需要处理到更新AssetList的地方,还有异常Reset的地方
			if (PlayerPrefs.HasKey(AssetListExtraArr))
			{
				PlayerPrefs.DeleteKey(AssetListExtraArr);
			}
			if (PlayerPrefs.HasKey(AssetListType))
			{
				PlayerPrefs.DeleteKey(AssetListType);
			}
		}
		
		//AssetList初始化完成
		public static void SetAssetListLoadDone()
		{
			// Once this flag is set, StartSetAssetListType is skipped and GetDownloadList always
			// builds the full list.
			if(!isAssetListUpdateSuc)
			{
				Debugger.Log(string.Format("=======SetAssetListLoadDone======="));
				//最后一个文件初始化完成
				PlayerPrefs.SetInt(AssetListUpdateSucFlag, 1);
			}
		}
		/// <summary>
		/// Assetbundle加载回调用于加入用读Native资源的Key用于下次验证文件是否被删除,是否需要验证
		/// </summary>
		public static void AssetLoadedCallBack(AssetBundleFileInfo loadDone)
		{			
			// Appends the bundle extension so the key matches serverFilesDic; for example,
			// "UI/Panel" becomes "UI/Panel.assetbundle".
			string path = string.Format("{0}{1}", loadDone.path, ".assetbundle");
			Instance.AddAssetListStr(path);
		}
		public static void AssetLoadedCallBack(string loadPath)
		{
			Instance.AddAssetListStr(loadPath);
		}
	}
}

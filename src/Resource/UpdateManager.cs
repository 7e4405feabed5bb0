/*
 * Keeps a Unity client's asset bundles current. On first launch it copies the bundles shipped in
 * streaming assets into the local folder. It then reconciles the local, streaming and server
 * version files, compares the local and server asset lists, and downloads changed bundles through
 * parallel coroutines that retry failed files. Before that, an init request (an HTTP post, or a
 * config file shipped with the app) fills the static jsonData, which can replace the server path
 * with a CDN address and set the download size and worker limits. Progress is shared through
 * m_updateStateMVo, which the download coroutines update as they run. Around this flow sit general
 * helpers: local-or-streaming bundle loading, reading slices of merged files, HTTP get and post
 * with a retry dialog, LZMA compression, and file writing and deletion.
 */
using UnityEngine;
using System.Text;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using LitJson;
using PluginSDK;



namespace Resource
{
    /// <summary>
    /// Stages stored in m_updateStateMVo.m_updateState; within this class only Uncompress
    /// (first-launch copy) and Updating (server download) are assigned.
    /// </summary>
    public enum UpdateState
    {
        None,
        Uncompress,
        Updating,
        Connecting,
        Start,
        UpdateEnd,
        End,
        LoadDll,
        LoadDll2,
        LoadDll3,
        LoadDll4,
        MainCSAwake,
        InitShader,
        WrapRegister,
        LuaStartMain,
        LuaRequireFirst,
    }

    public class UpdateManager : MonoBehaviour
    {
        /// <summary>
        /// Base name of the version bundle; it is combined with the streaming and decompress path
        /// helpers, and with the server path as "version.assetbundle".
        /// </summary>
        public const string versionFileName = "version";
        /// <summary>
        /// Base name of the asset list bundle for local and streaming lookups; the server request
        /// spells "assetList.assetbundle" literally, so renaming this constant does not change the
        /// server URL.
        /// </summary>
        public const string assetListFileName = "assetList";
        protected const string initUrlFileName = "initurl";
        /// <summary>
        /// Passed through ResourcePath.GetHashFileName to find the .txt init config under
        /// ChannelConfig.streamingPath when isServerInit is false.
        /// </summary>
        protected const string initConfigName = "initJsonConfig";
        /// <summary>
        /// Passed through ResourcePath.GetHashFileName to find the .mp4 in streaming assets that
        /// the init response may ask to play.
        /// </summary>
        protected const string videoName = "video";

        /// <summary>
        /// PlayerPrefs keys: the local key stores the type field of whichever version file was
        /// adopted as local, and the server key stores the type read from the server version file.
        /// </summary>
        protected const string LocalVersionType = "_LocalVersionType_";
        protected const string ServerVersionType = "_ServerVersionType_";

        /// <summary>
        /// Lookup from text names to VersionType values; keys match exactly, because the dictionary
        /// uses the default case-sensitive comparer.
        /// </summary>
        public static Dictionary<string, VersionType> dicVersionType = new Dictionary<string, VersionType>()
        {
            {"release_ftp", VersionType.ReleaseFTP},
            {"release_cdn", VersionType.ReleaseCDN},
            {"copyright", VersionType.CopyRight},
            {"stable", VersionType.Stable},
            {"wan2lan", VersionType.DebugWAN2LAN},
            {"lan2lan", VersionType.DebugLAN2LAN},
        };


        public static bool islocalPackage = false;//是否执行本机压缩包拷贝
        /// <summary>
        /// UncompressBundle does nothing unless this is true, and when it is true it first deletes
        /// the whole local folder.
        /// </summary>
        public static bool isFirstEnterGame = false;//第一次进入游戏
        public static bool isUpdate = true;//是否开启更新
        public static bool isUseSDK = false;//是否开启sdk

        public static string buildTime = string.Empty ;//构建时间

        public static NetworkType networkType = NetworkType.LAN ;//网络类型
        /// <summary>
        /// When this is ReleaseCDN, a successful init response replaces ResourcePath.serverPath
        /// with the data.CDN value before any server download.
        /// </summary>
        public static VersionType versionType = VersionType.DebugWAN2LAN ;//版本类型

        /// <summary>
        /// Read by both GetCurrentVersion (as a string) and GetServerVersion, which returns this
        /// same object.
        /// </summary>
        protected VersionInfo m_curVersionInfo = new VersionInfo();//当前版本信息
        protected VersionInfo m_localVersionInfo = new VersionInfo();//本地版本信息
        /// <summary>
        /// Totals are set before downloading, and every ThreadDownloadSub worker increments the
        /// counters. Coroutines all run on Unity's main thread, so these increments never
        /// interleave mid-update.
        /// </summary>
        protected UpdateStateMVo m_updateStateMVo = new UpdateStateMVo();//当前更新状态

        /// <summary>
        /// Assigned only when the init response code is "200". ThreadDownload reads
        /// DownloadSmallSize and DownloadMaxThread from its data object, and while this is null the
        /// built-in defaults apply.
        /// </summary>
        public static JsonData jsonData = null;//Http获取数据
        /// <summary>
        /// Assigned before the code check, so it holds the response text even on failure; with
        /// encryption on it holds the decrypted form.
        /// </summary>
        public static string initJsonString = string.Empty;//初始化Jsondata

        protected static string initUrlTime = "1970-01-01";//获取initurl的时间
        protected static int overTimeDay = 7;//initurl过期日期
        /// <summary>
        /// True sends the init request as a POST to the server; false reads the init config file
        /// shipped in streaming assets instead.
        /// </summary>
        protected static bool isServerInit = true;//是否请求服务器初始化
        /// <summary>
        /// When true, the DES key is sent as a form field and data in the response is decrypted.
        /// Switching to the backup URL sets this to false for good.
        /// </summary>
        protected static bool isEncryptInitParams = false;//是否加密初始化参数

        /// <summary>
        /// The first two init requests go to this address, and the third and later ones go to
        /// initBackUrl.
        /// </summary>
        protected static string initFirstUrl = string.Empty;//初始化第一个地址请求
        protected static string initBackUrl = string.Empty;//初始化第二个备份地址请求

        private static UpdateManager instance;

        /// <summary>
        /// Creates the singleton lazily. The object added is an AppUpdateManager, so callers get
        /// that subclass and its overrides. Creating a GameObject is a Unity main-thread call, so
        /// the first access must happen on the main thread.
        /// </summary>
        public static UpdateManager Instance
        {
            get
            {
                if (null == instance)
                {
                    GameObject go = new GameObject("UpdateManager");

                    // Keeps the GameObject alive across scene loads, so coroutines started on it
                    // are not stopped by a scene change.
                    GameObject.DontDestroyOnLoad(go);

                    instance = go.AddComponent<AppUpdateManager>();
                }

                return instance;
            }
        }

        protected NetworkState m_networkState;

        /// <summary>
        /// Counts init requests and is never reset. After it reaches 3, every later call uses
        /// initBackUrl with encryption off.
        /// </summary>
        private int requestHttpCount = 0;

        /// <summary>
        /// OnInitHttpBack only receives the response text, so the continuation is kept here. Each
        /// request overwrites it, so only the latest caller's action runs.
        /// </summary>
        private System.Action initBackAction = null;

        /// <summary>
        /// The base class does nothing here and never invokes the callback; the update sequence
        /// runs only if a subclass overrides this.
        /// </summary>
        public virtual void OnStart(UpdateFinishCallback callback)
        {
        }

        /// <summary>
        /// 解压streamingPath下的bundle文件到localpath
        /// </summary>
        /// <returns>The bundle.</returns>
        protected IEnumerator UncompressBundle()
        {
            // Runs only on first entry. Deleting ResourcePath.localPath first means no bundle from
            // an earlier install survives next to the fresh copies.
            if (isFirstEnterGame)
            {
                DeleteAllFile(ResourcePath.localPath);

                m_updateStateMVo.m_updateState = UpdateState.Uncompress;

                float startTime = Time.realtimeSinceStartup;

                // bundle_config must exist in Resources. Each non-empty line has the form
                // "name:size", for example "ui/main.assetbundle:2048".
                TextAsset textAsset = Resources.Load("bundle_config", typeof(TextAsset)) as TextAsset;

                string[] bundles = textAsset.text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                // The first pass only sums sizes, so m_totalUncompressSize is known before any
                // copy starts. For the example line it adds 2048. A line without a numeric second
                // field makes int.Parse throw.
                for (int i = 0; i < bundles.Length; i++)
                { 
                   string[] info = bundles[i].Split(new char[] { ':' });

                   int fileSize = int.Parse(info[1]);

                   m_updateStateMVo.m_totalUncompressSize += fileSize;
                }

                Debugger.Log("------totalUncompressCount------: " + bundles.Length + "  " + m_updateStateMVo.m_totalUncompressSize);

                // The second pass copies one bundle at a time, waiting for each before starting
                // the next. m_currentUncompressSize grows by the listed size after each file, so
                // it ends equal to the total.
                for (int i = 0; i < bundles.Length; i++)
                {
                    string[] info = bundles[i].Split(new char[] { ':' });

                    string fileName = info[0];

                    int fileSize = int.Parse(info[1]);

                    // The file info takes the name without ".assetbundle". Download writes to
                    // ResourcePath.GetDecompressPath of that name, while the source URL keeps the
                    // full file name.
                    string downloadFileName = fileName.Replace(".assetbundle", string.Empty);

                    string downloadFilePath = ResourcePath.streamingPath + fileName;

                    AssetBundleFileInfo fileInfo = new AssetBundleFileInfo(downloadFileName, true, false);

                    // Flags: write the file, do not create a bundle, unload afterwards. The raw
                    // bytes reach disk without the bundle being loaded into memory.
                    yield return StartCoroutine(Download(downloadFilePath, fileInfo, null, true, false, true));

                    m_updateStateMVo.m_currentUncompressSize += fileSize;
                 }

                 Debugger.Log("--------UncompressBundle time-------: " + (Time.realtimeSinceStartup - startTime));
            }
        }

        /// <summary>
        /// 读取本地版本信息
        /// </summary>
        /// <returns>The local version info.</returns>
        /// <param name="localVersionFile">Local version file.</param>
        /// <param name="localVersionInfo">Local version info.</param>
        protected IEnumerator ReadLocalVersionInfo(AssetBundleFileInfo localVersionFile, VersionInfo localVersionInfo)
        {
            // If a decompressed local version bundle exists, it is parsed and then checked against
            // the streaming copy. Otherwise the streaming copy alone decides the local version.
            string decompressLocalVersionPath = ResourcePath.GetDecompressPath(localVersionFile.path);
            
            if (File.Exists(decompressLocalVersionPath))
            {
                Debugger.Log(string.Format("---localVersionPath---: {0}", decompressLocalVersionPath));

                byte[] bytes = File.ReadAllBytes(decompressLocalVersionPath);

                // Loads synchronously from memory; the bundle's main asset is the TextAsset that
                // ParseVersionInfo reads.
                localVersionFile.bundle = AssetBundle.CreateFromMemoryImmediate(bytes);

                localVersionFile.obj = localVersionFile.bundle.mainAsset;

                int type = ParseVersionInfo((localVersionFile.obj as TextAsset).text, localVersionInfo);

                Debugger.Log(string.Format("---local version---: {0},{1}", localVersionInfo.apkVersion, localVersionInfo.assetVersion));

                // Only the parsed numbers are needed from here on, so the bundle is unloaded
                // before the streaming comparison starts.
                localVersionFile.Unload(true);

                yield return StartCoroutine(CheckStreamingVersionInfo(localVersionInfo, type));
            }
            else
            {
                // With no local file, ReadStreamingVersionInfo raises localVersionInfo to the
                // streaming values whenever the streaming asset version is higher.
                yield return StartCoroutine(ReadStreamingVersionInfo(localVersionInfo));

                localVersionFile.Unload(true);
            }
        }

        private int ParseVersionInfo(string str, VersionInfo versionInfo)
        {
            string[] lines = str.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            int type = 0;

            versionInfo.apkVersion = int.Parse(lines[0].Split(':')[1]);

            versionInfo.assetVersion = int.Parse(lines[1].Split(':')[1]);

            string[] strVersion = lines[0].Split(':');

            if (strVersion.Length >= 4)
            {
                type = int.Parse(strVersion[3]);
            }

            return type;
        }

        /// <summary>
        /// 读取streaming资源版本信息
        /// </summary>
        /// <returns>The streaming version info.</returns>
        /// <param name="localVersionInfo">Local version info.</param>
        private IEnumerator ReadStreamingVersionInfo(VersionInfo localVersionInfo)
        {
            // If the streaming file is missing, this object keeps the values a new VersionInfo
            // has, and only that state is compared below.
            VersionInfo streamingVersionInfo = new VersionInfo();

            string streamingVersionPath = ResourcePath.GetStreamPath(versionFileName);

            Debugger.Log(string.Format("---streamingVersionPath---: {0}", streamingVersionPath));

            AssetBundleFileInfo streamingVersionFile = new AssetBundleFileInfo(versionFileName, true, false);

            // Flags: no file write, create the bundle, keep it loaded. This lets the text be
            // parsed here, after which it is unloaded explicitly.
            yield return StartCoroutine(Download(streamingVersionPath, streamingVersionFile, null, false, true, false));

            int type = 0;

            if (streamingVersionFile.bundle != null)
            {
                type = ParseVersionInfo((streamingVersionFile.obj as TextAsset).text, streamingVersionInfo);

                streamingVersionFile.Unload(true);

                Debugger.Log(string.Format("---streaming version---: {0},{1}", streamingVersionInfo.apkVersion, streamingVersionInfo.assetVersion));
            }
            else
            {
                Debugger.LogError("---streaming version file not exist---");
            }

            // Only asset versions are compared. A higher streaming asset version replaces both
            // numbers and records the streaming file's type in PlayerPrefs.
            if (streamingVersionInfo.assetVersion > localVersionInfo.assetVersion)
            {
                localVersionInfo.assetVersion = streamingVersionInfo.assetVersion;

                localVersionInfo.apkVersion = streamingVersionInfo.apkVersion;

                PlayerPrefs.SetInt(LocalVersionType, type);
            }
        }

        /// <summary>
        /// 读取streamingPath资源版本信息后比较localPath资源版本信息
        /// </summary>
        /// <param name="localVersionInfo">Local version info.</param>
        /// <param name="type">Type.</param>
        private IEnumerator CheckStreamingVersionInfo(VersionInfo localVersionInfo, int type)
        {
            // Reads the streaming version file and decides whether the local copy is outdated
            // compared with the data shipped in the package.
            VersionInfo streamingVersionInfo = new VersionInfo();

            string streamingVersionPath = ResourcePath.GetStreamPath(versionFileName);

            AssetBundleFileInfo streamingVersionFile = new AssetBundleFileInfo(versionFileName, true, false);

            yield return StartCoroutine(Download(streamingVersionPath, streamingVersionFile, null, false, true, false));

            if (streamingVersionFile.bundle != null)
            {
                int streamtype = ParseVersionInfo((streamingVersionFile.obj as TextAsset).text, streamingVersionInfo);

                streamingVersionFile.Unload(true);

                Debugger.Log(string.Format("---streaming version---: {0}, {1}", streamingVersionInfo.apkVersion, streamingVersionInfo.assetVersion));

                // Case one: a higher streaming apk version. All local files and asset list prefs
                // are wiped and the streaming numbers are adopted even if its asset version is
                // lower. For example, local 3/40 against streaming 4/10 gives local 4/10.
                if (streamingVersionInfo.apkVersion > localVersionInfo.apkVersion)
                {
                    Debugger.Log("---Delect All Local File");

                    AssetListManager.ClearAssetListPlayerPrefs();

                    DeleteAllFile(ResourcePath.localPath);
                    
                    localVersionInfo.assetVersion = streamingVersionInfo.assetVersion;

                    localVersionInfo.apkVersion = streamingVersionInfo.apkVersion;

                    PlayerPrefs.SetInt(LocalVersionType, streamtype);
                }
                else if (streamingVersionInfo.apkVersion == localVersionInfo.apkVersion
                    && streamingVersionInfo.assetVersion > localVersionInfo.assetVersion)
                {
                    localVersionInfo.assetVersion = streamingVersionInfo.assetVersion;

                    localVersionInfo.apkVersion = streamingVersionInfo.apkVersion;

                    PlayerPrefs.SetInt(LocalVersionType, streamtype);
                }
            }
            else
            {
                Debugger.LogError("---streaming version file not exist---");
            }
        }

        /// <summary>
        /// 读取服务器版本信息
        /// </summary>
        /// <returns>The server version info.</returns>
        /// <param name="serverVersionFile">Server version file.</param>
        /// <param name="serverVersionInfo">Server version info.</param>
        protected IEnumerator ReadServerVersionInfo(AssetBundleFileInfo serverVersionFile, VersionInfo serverVersionInfo)
        {
            // Seconds since the Unix epoch, appended as "?seconds", so each request uses a URL
            // never requested before.
            long timeStamp = Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds);

            string serverVersionPath = string.Format("{0}{1}{2}", ResourcePath.serverPath, versionFileName, ".assetbundle");

            serverVersionPath += "?" + timeStamp.ToString();

            Debugger.Log(string.Format("---serverVersionPath---: {0}", serverVersionPath));

            // Uses the network loader, whose transfer is abandoned after 30 seconds without
            // progress. Flags: no file write, create the bundle, keep it loaded for parsing.
            yield return StartCoroutine(NetDownloadAssetbundle(serverVersionPath, serverVersionFile, null, false, true, false));

            if (serverVersionFile.bundle != null)
            {
                int type = ParseVersionInfo((serverVersionFile.obj as TextAsset).text, serverVersionInfo);

                // Stores the server file's type field under the server PlayerPrefs key.
                PlayerPrefs.SetInt(ServerVersionType, type);

                serverVersionFile.Unload(true);

                Debugger.Log(string.Format("---server version---: {0}, {1}", serverVersionInfo.apkVersion, serverVersionInfo.assetVersion));
            }
            else
            {
                Debugger.LogError("---server version file not exist---");
            }

            serverVersionFile.Unload(true);
        }


        /// <summary>
        /// Orders by ascending size, and returns -1 whenever a is not larger than b.
        /// </summary>
        private int UpdateFileSort(UpdateFileInfo a, UpdateFileInfo b)
        {
            if(a.size <= b.size)
            {
                return -1 ;
            }
            else 
            {
                return 1 ;
            }
        }

        /// <summary>
        /// 读取资源版本Assetlist进行下载
        /// </summary>
        /// <returns></returns>
        protected IEnumerator CompareAssetFileListAndDownload(AssetBundleFileInfo serverAssetFile)
        {
            // One timestamp is taken per run, and only the server asset list request uses it.
            long timeStamp = Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds);

            Dictionary<string, UpdateFileInfo> localFilesDic = new Dictionary<string, UpdateFileInfo>();

            //local assetlist
            string decompressLocalAssetListPath = ResourcePath.GetDecompressPath(assetListFileName);

            AssetBundleFileInfo localAssetFile = new AssetBundleFileInfo(assetListFileName, true, false);

            // Prefers the decompressed local asset list and falls back to the copy in streaming
            // assets.
            if (File.Exists(decompressLocalAssetListPath))
            {
                Debugger.Log(string.Format("---localAssetListPath---: {0}", decompressLocalAssetListPath));

                byte[] bytes = File.ReadAllBytes(decompressLocalAssetListPath);

                localAssetFile.bundle = AssetBundle.CreateFromMemoryImmediate(bytes);

                localAssetFile.obj = localAssetFile.bundle.mainAsset;
            }
            else
            {
                string streamingAssetListPath = ResourcePath.GetStreamPath(assetListFileName);

                Debugger.Log(string.Format("---streamingAssetListPath---: {0}", streamingAssetListPath));

                yield return StartCoroutine(Download(streamingAssetListPath, localAssetFile, null, false, true, false));
            }

            // If neither list could be loaded, localFilesDic stays empty and AssetListManager
            // receives no local entries.
            if (localAssetFile.bundle != null)
            {
                localFilesDic = GetAllFileInfo((localAssetFile.obj as TextAsset).text);

                localAssetFile.Unload(true);
            }
            else
            {
                Debugger.LogError("---localAssetList file not exist---");
            }

            Dictionary<string, UpdateFileInfo> serverFilesDic = new Dictionary<string, UpdateFileInfo>();

            //server assetlist
            string serverAssetListPath = ResourcePath.serverPath + "assetList.assetbundle";

            // The timestamp query makes each run's request URL for the server list unique.
            serverAssetListPath = string.Format("{0}?{1}", serverAssetListPath, timeStamp.ToString());

            Debugger.Log(string.Format("---serverAssetListPath---: {0}", serverAssetListPath));

            yield return StartCoroutine(NetDownloadAssetbundle(serverAssetListPath, serverAssetFile, null, false, true, false));

            if (serverAssetFile.bundle != null)
            {
                serverFilesDic = GetAllFileInfo((serverAssetFile.obj as TextAsset).text);

                serverAssetFile.Unload(true);
            }
            else
            {
                Debugger.LogError("---serverAssetList file not exist---");
            }

            List<UpdateFileInfo> downloadList = new List<UpdateFileInfo>();
            List<UpdateFileInfo> downloadTimeOutList = new List<UpdateFileInfo>();

            // The order matters: both dictionaries are handed over, then the type pass is awaited,
            // and only after that is the download list asked for along with its total size.
            AssetListManager.Instance.SetFilesDic(localFilesDic,serverFilesDic);
            yield return StartCoroutine(AssetListManager.Instance.StartSetAssetListType(localFilesDic));

            int totalUpdateSize = 0;
            downloadList = AssetListManager.Instance.GetDownloadList(out totalUpdateSize);

            // Progress is reset before any worker starts, so the counters reflect this run only.
            m_updateStateMVo.m_updateState = UpdateState.Updating;
            m_updateStateMVo.m_currentUpdateSize = 0;
            m_updateStateMVo.m_currentUpdateCount = 0;
            m_updateStateMVo.m_totalUpdateSize = totalUpdateSize;
            m_updateStateMVo.m_totalUpdateCount = downloadList.Count;

            yield return StartCoroutine(ThreadDownload(downloadList, downloadTimeOutList));

            // Retries failed files up to 10 more passes, 0.1 s apart. The failures are copied out
            // and the list cleared first, because ThreadDownload appends to downloadTimeOutList
            // while it runs. Files still failing after the tenth retry stay unfetched and the loop
            // ends.
            int tryRedownCount = 0;
            while (downloadTimeOutList.Count > 0)
            {
                tryRedownCount++;
                if (tryRedownCount > 10)
                {
                    break;
                }

                List<UpdateFileInfo> newDownloadList = new List<UpdateFileInfo>();
                newDownloadList.AddRange(downloadTimeOutList);
                yield return new WaitForSeconds(0.1f);
                downloadTimeOutList.Clear();
                yield return StartCoroutine(ThreadDownload(newDownloadList, downloadTimeOutList));
            }
        }

        /// <summary>
        /// 分级获取资源
        /// </summary>
        /// <param name="downloadList"></param>
        /// <param name="downloadTimeOutList"></param>
        private IEnumerator ThreadDownload(List<UpdateFileInfo> downloadList, List<UpdateFileInfo> downloadTimeOutList)
        {
            //download small thread
            List<UpdateFileInfo> smalldownloadList = new List<UpdateFileInfo>();
            //download big thread
            List<UpdateFileInfo> bigdownloadList = new List<UpdateFileInfo>() ;

            // Default threshold of 1024000 bytes and 5 workers; the init data can override both.
            // The data object must be a JSON object for the IDictionary casts below.
            int smallFileSize = 1024000;

            int maxThread = 5;
            
            if(jsonData != null)
            {
                if (((IDictionary)jsonData["data"]).Contains("DownloadSmallSize"))
                {
                    smallFileSize = int.Parse(jsonData["data"]["DownloadSmallSize"].ToString());
                }
                if (((IDictionary)jsonData["data"]).Contains("DownloadMaxThread"))
                {
                    maxThread = int.Parse(jsonData["data"]["DownloadMaxThread"].ToString());
                }
            }


            // Files are split by size only when maxThread is above 2; otherwise every file goes to
            // the big list, which never uses more than 2 workers.
            for(int i = 0 ;i < downloadList.Count ;i++)
            {
                if(maxThread > 2)
                {
                    if (downloadList[i].size <= smallFileSize)
                    {
                        smalldownloadList.Add(downloadList[i]);
                    }
                    else
                    {
                        bigdownloadList.Add(downloadList[i]);
                    }
                }
                else
                {
                    bigdownloadList.Add(downloadList[i]);
                }
            }

            //small thread,small Size file
            if (smalldownloadList.Count > 0)
            {
                // Worker count is the file count clamped to 1..maxThread. For example, 12 small
                // files with maxThread 5 start 5 workers, and 3 files start 3.
                int count = Mathf.Clamp(smalldownloadList.Count, 1 , maxThread);

                Debugger.Log("====downloading small file: " + smalldownloadList.Count + " == Thread: " + count + "=====");

                // One flag per worker. Each worker sets its own flag when done, and this loop
                // polls every 0.2 s until all are set. The big-file phase starts only after that.
                bool[] finish = new bool[count];

                for (int i = 0; i < finish.Length; i++)
                {
                    finish[i] = false;
                }

                for (int i = 0; i < count; i++)
                {
                    StartCoroutine(ThreadDownloadSub(i, count, finish, smalldownloadList, downloadTimeOutList));
                }

                bool isAllFinish = false;

                while (true)
                {
                    isAllFinish = true;

                    for (int i = 0; i < finish.Length; i++)
                    {
                        if (!finish[i])
                        {
                            isAllFinish = false;

                            break;
                        }
                    }

                    if (!isAllFinish)
                    {
                        yield return new WaitForSeconds(0.2f);
                    }
                    else
                    {
                        break;
                    }
                }
            }

            smalldownloadList.Clear();

            //big thread,big Size file
            if (bigdownloadList.Count > 0)
            {
                // Big files use at most 2 workers. For example, 7 big files start 2 workers and a
                // single big file starts 1.
                int count = Mathf.Clamp(bigdownloadList.Count, 1, 2);

                Debugger.Log("====downloading big file: " + bigdownloadList.Count + " == Thread: " + count + "=====");

                bool[] finish = new bool[count];

                for (int i = 0; i < finish.Length; i++)
                {
                    finish[i] = false;
                }

                for (int i = 0; i < count; i++)
                {
                    StartCoroutine(ThreadDownloadSub(i, count, finish, bigdownloadList, downloadTimeOutList));
                }

                bool isAllFinish = false;

                while (true)
                {
                    isAllFinish = true;

                    for (int i = 0; i < finish.Length; i++)
                    {
                        if (!finish[i])
                        {
                            isAllFinish = false;

                            break;
                        }
                    }

                    if (!isAllFinish)
                    {
                        yield return new WaitForSeconds(0.2f);
                    }
                    else
                    {
                        break;
                    }
                }
            }
            bigdownloadList.Clear();
            yield return 0;
        }


        /// <summary>
        /// Workers take every addCount-th item starting at their own index. With 5 workers, worker
        /// 0 gets items 0, 5 and 10, and worker 1 gets 1, 6 and 11, so no file is fetched twice
        /// within a pass.
        /// </summary>
        private IEnumerator ThreadDownloadSub(int start,int addCount, bool[] finish
            , List<UpdateFileInfo> downloadList, List<UpdateFileInfo> downloadTimeOutList)
        {
            if (finish != null)
            {
                finish[start] = false;
            }

            for (int i = start; i < downloadList.Count; i += addCount)
            {
                UpdateFileInfo file = downloadList[i];

                // Names that fail the check are skipped without being added to the timeout list,
                // so they are never retried and never counted as done.
                if (!IsRelativeAssetName(file.name))
                {
                    Debugger.LogError(string.Format("===Invalid asset name: {0}", file.name));
                    continue;
                }

                string downloadFileName = file.name.Replace(".assetbundle", string.Empty);
                string downloadFilePath = ResourcePath.serverPath + file.name;

                // Appending the md5 as the query makes the URL differ whenever the file's hash
                // changes.
                downloadFilePath = downloadFilePath + "?" + file.md5;

                AssetBundleFileInfo fileInfo = new AssetBundleFileInfo(downloadFileName, true, false);

                // Flags: write the file, no bundle, no unload inside the call.
                // AssetListManager.AssetLoadedCallBack receives the file info, and the progress
                // object gets per-file percentages.
                yield return StartCoroutine(NetDownloadAssetbundle(downloadFilePath, fileInfo, AssetListManager.AssetLoadedCallBack, true, false, false, m_updateStateMVo));

                fileInfo.Unload(true);

                yield return new WaitForSeconds(0.1f);

                // Success is judged by AssetListManager from the name and md5, not by the download
                // result. Timeouts and errors both end up in the retry list unless the file was
                // recorded as complete.
                if (!AssetListManager.Instance.AssetbundleUpdateComplete(file.name, file.md5))
                {
                    downloadTimeOutList.Add(downloadList[i]);
                }
                else
                {
                    m_updateStateMVo.m_currentUpdateCount++;
                    m_updateStateMVo.m_currentUpdateSize += file.size;
                }
            }
            if (finish != null)
            {
                // Setting this flag is the only way ThreadDownload's polling loop can finish, so
                // every path through the loop must reach this line.
                finish[start] = true;
            }
            

            yield return 0;
        }

        /// <summary>
        /// Rejects empty names, names starting with "/" or "\", and any path segment exactly "..".
        /// For example, "ui/a.assetbundle" passes, while "../a" and "a/../b" fail; "a..b" passes
        /// because only whole segments are compared.
        /// </summary>
        private static bool IsRelativeAssetName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.StartsWith("/") || name.StartsWith("\\"))
            {
                return false;
            }

            string[] parts = name.Split('/', '\\');

            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i] == "..")
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 请求服务器一些配置
        /// </summary>
        /// <returns></returns>
        public void RequestHttpGameData(Action action)
        {
            // Fire-and-forget: the action runs later from OnInitHttpBack, and only once a "200"
            // response is accepted.
            StartCoroutine(__RequestHttpGameData(action));
        }

        private IEnumerator __RequestHttpGameData(Action action)
        {
            //md5( channel time [tick] )
            
            string channel = ChannelConfig.strChannelFlag;
            
            // The sign is the 32-character lowercase hex MD5 of channel, then the epoch seconds,
            // then the ticket, concatenated as UTF-8.
            TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);

            string time = Convert.ToInt64(ts.TotalSeconds).ToString();
            
            string ticket = "YOUR_SIGN_TICKET";
            
            byte[] data = System.Text.Encoding.UTF8.GetBytes(channel + time + ticket);
            
            MD5 md5 = new MD5CryptoServiceProvider();
            
            byte[] bytes = md5.ComputeHash(data);
            
            StringBuilder sb = new StringBuilder();
            
            for (int i = 0; i < bytes.Length; i++)
            {
                sb.Append(bytes[i].ToString("x2"));
            }
            
            string sign = sb.ToString();
            
            string initUrl = string.Empty;
            
            // The first and second calls use initFirstUrl, and from the third call on initBackUrl
            // is used with encryption off.
            requestHttpCount++;
            
            if (requestHttpCount < 3)
            {
                initUrl = initFirstUrl;
            }
            else 
            {
                initUrl = initBackUrl;
                
                isEncryptInitParams = false;
            }
            
            Debugger.Log(string.Format("------http init url-----:{0}", initUrl));

            // The key itself is never logged, only its presence.
            if (isEncryptInitParams)
            {
                Debugger.Log(string.Format("------http post string-----:channel:{0} time:{1} sign:{2} key:***", channel, time, sign));
            }
            else
            {
                Debugger.Log(string.Format("------http post string-----:channel:{0} time:{1} sign:{2}", channel, time, sign));
            }
            
            // Stored before the request so the response handler can continue the flow.
            initBackAction = action;
            
            if (isServerInit)
            {
                WWWForm form = new WWWForm();
                
                form.AddField("channel", channel);
                
                form.AddField("time", time);

                string language = ChannelConfig.strLanguage;

                form.AddField("language", language);

                form.AddField("sign", sign);
                
                form.AddField("system", ChannelConfig.strSystem);
                
                // The key is sent only when encryption is on; OnInitHttpBack then expects data to
                // arrive as an encrypted string.
                if (isEncryptInitParams)
                {
                    form.AddField("key", DesEncrypt.Instance().DesKey);
                }
     
                // On a transport error HttpPost shows a retry dialog, and accepting it resends the
                // same URL, form and callback. That resend does not pass through this method
                // again, so the counter, URL choice and sign timestamp stay unchanged.
                yield return StartCoroutine(HttpPost(initUrl, form, OnInitHttpBack));
            }
            else 
            {
                string initConfigText = string.Empty;

                string initFileConfig = string.Format("{0}/{1}.txt", ChannelConfig.streamingPath, ResourcePath.GetHashFileName(initConfigName));

                if (Application.platform == RuntimePlatform.IPhonePlayer)
                {
                    string filePath = initFileConfig.Substring(7);

                    initConfigText  = File.ReadAllText(filePath);
                }
                else
                {
                    WWW initConfigwww = new WWW(initFileConfig);
                    
                    yield return initConfigwww;
                    
                    if (!string.IsNullOrEmpty(initConfigwww.error))
                    {
                        Debugger.LogError(string.Format("Load Init config File Failed: {0}", initConfigwww.error));
                        
                        initConfigwww.Dispose();
                        
                        // If the config file fails to load, the coroutine stops after logging and
                        // initBackAction is never invoked.
                        yield break;
                    }

                    initConfigText = initConfigwww.text; 

                    initConfigwww.Dispose();
                }

                // The local config text goes through the same handler as a server response, so it
                // must have the same JSON shape.
                OnInitHttpBack(initConfigText);
            }
        }  

        /// <summary>
        /// Expects JSON with a string "code" and an object "data". Only the string "200" counts as
        /// success; any other code shows the retry dialog.
        /// </summary>
        private void OnInitHttpBack(string str)
        {
            Debugger.Log(string.Format("-----http post json-----: {0}", str));
            
            if (isEncryptInitParams)
            {
                // With encryption on, data arrives as a DES string. It is decoded with the key
                // sent in the request, replaced by the parsed object, and serialized again, so
                // initJsonString and the parse below see plain JSON.
                JsonData decodeJson = JsonMapper.ToObject(str);
                
                string jsonDataEncode = (string)decodeJson["data"];
                
                string json = DesEncrypt.Decode(jsonDataEncode, DesEncrypt.Instance().DesKey);
                
                decodeJson["data"] = JsonMapper.ToObject(json);
                
                str = JsonMapper.ToJson(decodeJson);

                Debugger.Log(string.Format("-----decode http post json-----: {0}", str));
            }

            initJsonString = str;
            
            JsonData curData = JsonMapper.ToObject(str);
            
            string codeStr = (string)curData["code"];
            
            if (codeStr == "200")
            {
                jsonData = curData;

                // In CDN builds every later server URL is built from data.CDN.
                if (versionType == VersionType.ReleaseCDN)
                {
                    ResourcePath.serverPath = (string)(jsonData["data"]["CDN"]);

                    Debugger.Log(string.Format("-----serverUrl-----: {0}", ResourcePath.serverPath));
                }
                
                // PlayVideoNew "0" plays the hashed video, but only if the file exists in
                // streaming assets; the SDK is given a "Data/Raw/" relative path.
                if (((IDictionary)curData["data"]).Contains("PlayVideoNew"))
                {
                    string PlayVideo =  (string)curData["data"]["PlayVideoNew"];
                    
                    if (PlayVideo == "0")
                    {
                        string streamPath = string.Format("{0}/{1}.mp4", UnityEngine.Application.streamingAssetsPath, ResourcePath.GetHashFileName(videoName));
                        
                        if (File.Exists(streamPath))
                        {
                            NxSDKInterfaceInit.Instance.PlayVideo(string.Format("Data/Raw/{0}.mp4", ResourcePath.GetHashFileName(videoName)));
                        }
                    }
                }
                
                // ReadFileTip "0" shows a confirmation dialog with the built-in text or
                // data.ReadFileContent, records a point, and then continues on accept or quits on
                // decline. Any other value, or no key, continues at once.
                if (((IDictionary)curData["data"]).Contains("ReadFileTip"))
                {
                    string readFileTip =  (string)curData["data"]["ReadFileTip"];
                    
                    if (readFileTip == "0")
                    {
                        string message = "인터넷 사용 예정, 계속하시겠습니까?";
                        
                        if (((IDictionary)curData["data"]).Contains("ReadFileContent"))
                        {
                            message = (string)curData["data"]["ReadFileContent"];
                        }
                        
                        TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
                        
                        string time = Convert.ToInt64(ts.TotalSeconds).ToString();
                        
                        // The point record carries a type, an empty value, epoch seconds and the
                        // device id, serialized to JSON for the SDK call.
                        JsonData pointData = new JsonData();

                        pointData["type"] = "ShowUseNetAlert";
                        
                        pointData["value"] = string.Empty;
                        
                        pointData["time"] = time;
                        
                        pointData["deviceId"] = NxSDKInterfaceInit.Instance.GetDeviceId();
                        
                        NxSDKInterfaceInit.Instance.syveMexInvokeMethod("RecordPoint", pointData.ToJson());
                        
                        NetErrorView.Instance.ShowNetErrorView(message, delegate(bool bValue) 
                        {
                            if(bValue)
                            {
                                initBackAction();
                            }
                            else
                            {
                                Application.Quit();
                            }
                        }, "계속", "게임 종료");
                    }
                    else
                    {
                        initBackAction();
                    }
                }
                else
                {
                    initBackAction();
                }
                
                // Runs right after initBackAction, or right after the dialog is shown, before the
                // player has answered it.
                UpdateProcessView._instance.GotInitJsonData(curData);
            }   
            else
            {
                // Accepting this dialog goes through OnNetSelect to ReHttpPost, which resends the
                // last stored POST.
                NetErrorView.Instance.ShowNetErrorView("서버 데이터 요청 실패", this.OnNetSelect, "다시 연결", "게임 종료");
            }
        }
        /// <summary>
        /// 如果local存在就读取local下的bundle，否则去streaming读取相应的bundle
        /// </summary>
        public void LoadOrDownload(AssetBundleFileInfo fileInfo, Action<AssetBundleFileInfo> callback = null,
            bool isImmediate = true, bool isUnloadBundle = true)
        {
            StartCoroutine(StartLoadOrDownload(fileInfo, callback, isImmediate , isUnloadBundle));
        }

        /// <summary>
        /// 如果local存在就读取local下的bundle，否则去streaming读取相应的bundle
        /// </summary>
        public IEnumerator StartLoadOrDownload(AssetBundleFileInfo fileInfo, Action<AssetBundleFileInfo> callback = null,
            bool isImmediate = true, bool isUnloadBundle = true)
        {
            // Only on Android with isImmediate set does a decompressed local file take priority,
            // loaded synchronously. In every other case Download loads from
            // ResourcePath.GetAssetsPath.
            string streamingPath = ResourcePath.GetAssetsPath(fileInfo.path);

            string decompressPath = ResourcePath.GetDecompressPath(fileInfo.path);

            if(Application.platform == RuntimePlatform.Android)
            {

                if (isImmediate)
                {
                    if (File.Exists(decompressPath))
                    {
                        byte[] bytes = File.ReadAllBytes(decompressPath);

                        fileInfo.bundle = AssetBundle.CreateFromMemoryImmediate(bytes);

                        fileInfo.www = null;

                        fileInfo.obj = fileInfo.bundle.mainAsset;

                        // The callback runs before the optional unload, so it sees bundle and obj
                        // set.
                        if (callback != null)
                        {
                            callback(fileInfo);
                        }

                        if (isUnloadBundle)
                        {
                            fileInfo.Unload(false);
                        }

                        yield break;
                    }
                }
            }

            // Flags: no file write, create the bundle, and unload as the caller asked. Download
            // can also redirect to a merged file.
            yield return StartCoroutine(Download(streamingPath, fileInfo, callback, false, true, isUnloadBundle));

        }


        /// <summary>
        /// Treats any exception from reading isDone as meaning the WWW is no longer usable, for
        /// example after other code has disposed it.
        /// </summary>
        private static bool isNotDisposed(WWW www)
        {
            bool result;
            
            try
            {
                bool isReady = www.isDone;
                
                result = true;
            }
            catch (Exception)
            {
                result = false;
            }
            
            return result;
        }
        /// <summary>
        /// 加载合并文件
        /// </summary>
        /// <param name="url"></param>
        /// <param name="fileInfo"></param>
        /// <param name="mFileVo"></param>
        /// <param name="callback"></param>
        /// <param name="isUnloadBundle"></param>
        /// <param name="isWriteFile"></param>
        /// <param name="isCreateBundle"></param>
        /// <returns></returns>
        private IEnumerator LoadFromMergeFile(string url, AssetBundleFileInfo fileInfo, MergeFileVo mFileVo, Action<AssetBundleFileInfo> callback = null,
            bool isUnloadBundle = true, bool isWriteFile = false, bool isCreateBundle = true)
        {
            //get file path
            string filePath;
            if (url.Contains("file://"))
            {
                if (Application.isMobilePlatform)
                {
                    filePath = url.Substring(7);
                }
                else
                {
                    filePath = url.Substring(8);
                }
            }
            else
            {
                filePath = url;
            }

            // If the merged file is missing, the coroutine stops without calling the callback and
            // leaves fileInfo.bundle untouched.
            if (!File.Exists(filePath))
            {
                Debugger.LogError(string.Format("===Load error url:{0}",filePath));
                yield break;
            }
         
            // The slice covers bytes start up to, but not including, end. For example, start 1000
            // and end 1500 give 500 bytes read from offset 1000.
            int count = mFileVo.end - mFileVo.start;

            if (count <= 0)
            {
                Debugger.LogError(string.Format("===Mergin error {0},count = {1}",filePath,count));
            }

            // The whole slice is read into memory at once, then the stream is closed before any
            // bundle work.
            FileStream bs = File.OpenRead(filePath);
            byte[] downBytes = new byte[count];
            bs.Seek(mFileVo.start, SeekOrigin.Begin);
            bs.Read(downBytes, 0, downBytes.Length);
            bs.Close();
            
            // When writing, the extracted slice becomes the decompressed local file, so later
            // loads can take the local-file path.
            if (isWriteFile)
            {
                CreateFile(ResourcePath.GetDecompressPath(fileInfo.path), downBytes);
            }

            if (isCreateBundle)
            {
                // Creates the bundle asynchronously from memory and yields until it is ready;
                // mainAsset is read only after that.
                AssetBundleCreateRequest asyncReq = AssetBundle.CreateFromMemory(downBytes);
                yield return asyncReq;
                fileInfo.bundle = asyncReq.assetBundle;
                if (fileInfo.IsCreateFile)
                {
                    fileInfo.bytes = downBytes;
                }
                fileInfo.obj = fileInfo.bundle.mainAsset;
            }

            if (callback != null)
            {
                callback(fileInfo);
            }

            if (isUnloadBundle)
            {
                fileInfo.Unload(false);
            }

        }
        
        /// <summary>
        /// 下载文件
        /// </summary>
        /// <returns>The download.</returns>
        /// <param name="url">URL.</param>
        /// <param name="fileInfo">File info.</param>
        /// <param name="callback">Callback.</param>
        /// <param name="isWriteFile">Is create file.</param>
        /// <param name="isCreateBundle">Is create bundle.</param>
        public IEnumerator Download(string url, AssetBundleFileInfo fileInfo, Action<AssetBundleFileInfo> callback = null,
            bool isWriteFile = false, bool isCreateBundle = true, bool isUnloadBundle = true)
        {
            // Redirects only when streaming files have been moved into merged containers and the
            // URL points into streaming. The lookup key is fileInfo.path plus ".assetbundle", and
            // that part of the URL is replaced by the container path.
            if (ResourcePath.hasMoveStreamFile && fileInfo != null 
                && fileInfo.path != null && url.Contains(ResourcePath.streamingPath))
            {
                string mPath = string.Format("{0}{1}", fileInfo.path, ".assetbundle");
                MergeFileVo info = ResourcePath.GetMergeInfo(mPath);
                if (info != null)
                {
                    string newPath = url.Replace(mPath, info.path);
                    yield return StartCoroutine(LoadFromMergeFile(newPath, fileInfo, info, callback, isUnloadBundle, isWriteFile, isCreateBundle));
                    yield break;
                }
            }

            WWW www = new WWW(url);
            
            // Exposed on fileInfo, so other code can see or dispose the request while it is in
            // flight.
            fileInfo.www = www;
            
            yield return www;
            
            if (!isNotDisposed(www))
            {
                Debugger.LogError(string.Format("===Path is Dispose url:{0}", url));
                
                yield break;
            }
            
            // On error the request is disposed and the coroutine ends without a callback or
            // bundle. Callers detect failure by checking fileInfo.bundle for null, as the version
            // readers do.
            if (!string.IsNullOrEmpty(www.error))
            {
                www.Dispose();
                
                yield break;
            }
            
            if (isWriteFile)
            {
                string decompressPath = ResourcePath.GetDecompressPath(fileInfo.path);
                CreateFile(decompressPath, www.bytes);
            }
            
            if (isCreateBundle)
            {
                if (EorEncrypt.Instance().HasMd5Key() && url.Contains(ResourcePath.streamingPath))
                {
                    byte[] fileBytes = www.bytes;
                    
                    EorEncrypt.Instance().EorBytes(fileBytes);
                    
                    fileInfo.bundle = AssetBundle.CreateFromMemoryImmediate(fileBytes);
                    
                    if (fileInfo.IsCreateFile)
                    {
                        fileInfo.bytes = fileBytes;
                    }
                    
                    fileInfo.obj = fileInfo.bundle.mainAsset;
                }
                else
                {
                    fileInfo.bundle = www.assetBundle;

                    if (fileInfo.IsCreateFile)
                    {
                        fileInfo.bytes = www.bytes;
                    }
                    
                    fileInfo.obj = fileInfo.bundle.mainAsset;
                }
            }
            
            if (callback != null)
            {
                callback(fileInfo);
            }
            
            if (isUnloadBundle)
            {
                fileInfo.Unload(false);
            }
        }

        /// <summary>
        /// 下载文件
        /// </summary>
        /// <returns>The download.</returns>
        /// <param name="url">URL.</param>
        /// <param name="fileInfo">File info.</param>
        /// <param name="callback">Callback.</param>
        /// <param name="isWriteFile">Is create file.</param>
        /// <param name="isCreateBundle">Is create bundle.</param>
        public IEnumerator NetDownloadAssetbundle(string url, AssetBundleFileInfo fileInfo, Action<AssetBundleFileInfo> callback = null,
            bool isWriteFile = true, bool isCreateBundle = true, bool isUnloadBundle = true, UpdateStateMVo updateStateMvo = null)
        {
            // Network loader with a stall timeout. startTime resets whenever progress changes, so
            // the 30-second limit applies to time without progress. A transfer that keeps
            // advancing for minutes is never cut off.
            WWW www = new WWW(url);

            fileInfo.www = www;

            float startTime = Time.realtimeSinceStartup;

            float progress = 0;

            bool isTimeOut = false;

            while (!www.isDone)
            {
                if(www.progress != progress)
                {
                    progress = www.progress;

                    startTime = Time.realtimeSinceStartup;
                }

                if(Time.realtimeSinceStartup - startTime > 30)
                {
                    isTimeOut = true;

                    break;
                }

                if(updateStateMvo != null)
                {
                    // Receives the current file's fraction from 0 to 1, updated once per frame
                    // while the transfer runs.
                    updateStateMvo.m_currentDownloadPercentages = progress; 
                }

                yield return new WaitForEndOfFrame();
            }

            // On a timeout the request is disposed and nothing else happens: no file, bundle or
            // callback.
            if(isTimeOut)
            {
                Debug.LogError("www time over：" + www.error);

                www.Dispose();
            }
            else if(!www.isDone)
            {
                Debug.LogError("www not isDone：" + www.error);

                www.Dispose();
            }
            else
            {
                if (!string.IsNullOrEmpty(www.error))
                {
                    Debug.LogError("www error：" + www.error);

                    www.Dispose();

                    yield break;
                }

                if (isWriteFile)
                {
                    // Waits 0.1 s before writing the received bytes to the decompressed path.
                    yield return new WaitForSeconds(0.1f);

                    string decompressPath = ResourcePath.GetDecompressPath(fileInfo.path);

                    CreateFile(decompressPath, www.bytes);
                }

                if (isCreateBundle)
                {
                    fileInfo.bundle = www.assetBundle;

                    if (fileInfo.IsCreateFile)
                    {
                        fileInfo.bytes = www.bytes;
                    }

                    fileInfo.obj = fileInfo.bundle.mainAsset;
                }

                if (callback != null)
                {
                    callback(fileInfo);
                }

                if (isUnloadBundle)
                {
                    fileInfo.Unload(false);
                }
            }
        }

        /// <summary>
        /// http请求
        /// </summary>
        /// <returns>The get.</returns>
        public IEnumerator HttpGet(string url, System.Action<string> callback)
        {
            // Decodes the body as UTF-8 and invokes the callback only on success; errors are
            // logged and the callback is skipped.
            WWW www = new WWW(url);
            
            yield return www;
            
            if (!string.IsNullOrEmpty(www.error))
            {
                Debugger.LogError(string.Format("---http get error--- :{0}", www.error));
                
                www.Dispose();
                
                yield break;
            }
            
            string str = System.Text.Encoding.UTF8.GetString(www.bytes, 0, www.bytes.Length);
            
            callback(str);
            
            www.Dispose();
        }
            
        /// <summary>
        /// Holds the last POST's arguments for ReHttpPost. Each HttpPost call overwrites them, so a
        /// retry always repeats the most recent post.
        /// </summary>
        private string _url;
        
        private WWWForm _form;
        
        private Action<string> _callback;
        
        public IEnumerator HttpPost(string url, WWWForm form, System.Action<string> callback)
        {
            _url = url;

            _form = form;

            _callback = callback;

            WWW www = new WWW(url, form);
            
            yield return www;
            
            if (!string.IsNullOrEmpty(www.error))
            {
                Debugger.LogError(string.Format("---http post error--- :{0}", www.error));
                
                www.Dispose();
                
                // The dialog's choice goes to OnNetSelect, which either resends this post or
                // closes the dialog.
                NetErrorView.Instance.ShowNetErrorView("서버 데이터 요청 실패", this.OnNetSelect, "다시 연결", "게임 종료");
                
                yield break;
            }
            
            string str = System.Text.Encoding.UTF8.GetString(www.bytes, 0, www.bytes.Length);
            
            callback(str);
            
            www.Dispose();
        }

        /// <summary>
        /// Accept resends the stored post. Decline closes the dialog and quits only on Android or
        /// iOS; elsewhere it just closes the dialog.
        /// </summary>
        private void OnNetSelect(bool bValue)
        {
            if(bValue)
            {
                ReHttpPost();
            }
            else
            {
                NetErrorView.Instance.Destroy();
                
                if(Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
                {
                    Application.Quit();
                }
            }
        }

        private void ReHttpPost( )
        {
            Debugger.Log("---Net Select Re Http Post---" + _url);
            
            StartCoroutine(HttpPost(_url, _form, _callback));
        }

        /// <summary>
        /// 获取所有的文件信息
        /// </summary>
        /// <returns>The file info list.</returns>
        /// <param name="str">String.</param>
        protected Dictionary<string, UpdateFileInfo> GetAllFileInfo(string str)
        {
            // Each non-empty line is split on ":" into five fields. Field 0 is the key and field 1
            // stays text, fields 2 to 4 must be integers, and the line index is passed last. A
            // repeated name keeps the later line. Null or empty text gives an empty dictionary.
            Dictionary<string, UpdateFileInfo> filesDic = new Dictionary<string, UpdateFileInfo>();

            if (!string.IsNullOrEmpty(str))
            {
                string[] fileInfos = str.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                for (int i = 0, length = fileInfos.Length; i < length; i++)
                {
                    string[] fileInfo = fileInfos[i].Split(new char[] { ':' });
                    filesDic[fileInfo[0]] = new UpdateFileInfo(fileInfo[0], fileInfo[1], int.Parse(fileInfo[2]), int.Parse(fileInfo[3]),int.Parse(fileInfo[4]), i);
                }
            }

            return filesDic;
        }

        /// <summary>
        /// Lzma压缩
        /// </summary>
        /// <param name="originFileName">Origin file name.</param>
        /// <param name="compressedFileName">Compressed file name.</param>
        public static void LZMACompressFile(string originFileName, string compressedFileName)
        {
            // Output layout: 5 encoder property bytes, then the original length as 8 bytes from
            // BitConverter in machine byte order, then the compressed stream. Both decompress
            // methods read the file back in that same order.
            SevenZip.Compression.LZMA.Encoder encoder = new SevenZip.Compression.LZMA.Encoder();

            FileStream newFile = new FileStream(originFileName, FileMode.Open);

            FileStream newFileCompressed = new FileStream(compressedFileName, FileMode.Create);

            encoder.WriteCoderProperties(newFileCompressed);

            newFileCompressed.Write(System.BitConverter.GetBytes(newFile.Length), 0, 8);

            encoder.Code(newFile, newFileCompressed, newFile.Length, -1, null);

            newFileCompressed.Flush();

            newFileCompressed.Close();

            newFile.Close();

            newFile.Dispose();

            newFileCompressed.Dispose();
        }

        /// <summary>
        /// Lzma解压
        /// </summary>
        /// <param name="compressedFileName">Compressed file name.</param>
        /// <param name="decompressedFileName">Decompressed file name.</param>
        public static void LZMADecompressFile(string compressedFileName, string decompressedFileName)
        {
            SevenZip.Compression.LZMA.Decoder decoder = new SevenZip.Compression.LZMA.Decoder();

            FileStream newFile = new FileStream(compressedFileName, FileMode.Open);

            FileStream newFileDecompressed = new FileStream(decompressedFileName, FileMode.Create);

            byte[] properties = new byte[5];

            newFile.Read(properties, 0, 5);

            byte[] fileLengthBytes = new byte[8];

            newFile.Read(fileLengthBytes, 0, 8);

            long fileLength = System.BitConverter.ToInt64(fileLengthBytes, 0);

            decoder.SetDecoderProperties(properties);

            // The decoder is given the full input stream length and the original length read from
            // the header; the header has already been consumed by the two reads.
            decoder.Code(newFile, newFileDecompressed, newFile.Length, fileLength, null);

            newFileDecompressed.Flush();

            newFileDecompressed.Close();

            newFile.Close();

            newFile.Dispose();

            newFileDecompressed.Dispose();
        }

        /// <summary>
        /// Same layout as the file version, read from a byte array; returns the decompressed bytes.
        /// </summary>
        public static byte[] LZMADecompressBytes(byte[] compressedBytes)
        {
            SevenZip.Compression.LZMA.Decoder decoder = new SevenZip.Compression.LZMA.Decoder();

            MemoryStream newFile = new MemoryStream(compressedBytes);

            MemoryStream newFileDecompressed = new MemoryStream();

            byte[] properties = new byte[5];

            newFile.Read(properties, 0, 5);

            byte[] fileLengthBytes = new byte[8];

            newFile.Read(fileLengthBytes, 0, 8);

            long fileLength = System.BitConverter.ToInt64(fileLengthBytes, 0);

            decoder.SetDecoderProperties(properties);

            decoder.Code(newFile, newFileDecompressed, newFile.Length, fileLength, null);

            newFileDecompressed.Flush();

            byte[] decodeBytes = newFileDecompressed.ToArray();

            newFileDecompressed.Close();

            newFile.Close();

            newFile.Dispose();

            newFileDecompressed.Dispose();

            return decodeBytes;
        }

        /// <summary>
        /// 写文件
        /// </summary>
        /// <param name="path">Path.</param>
        /// <param name="bytes">Bytes.</param>
        public static void CreateFile(string path, byte[] bytes)
        {
            // Null or empty input only logs, and nothing is written, so an existing file at the
            // path keeps its old contents.
            if (bytes == null || bytes.Length == 0)
            {
                Debugger.LogError(string.Format("WriteFile {0} Error, bytes size is 0", path));

                return;
            }

            try
            {
                // The directory is taken up to the last "/", so paths must use forward slashes. A
                // path with no "/" makes Substring throw, and the catch below logs it.
                string dir = path.Substring(0, path.LastIndexOf("/"));

                DirectoryInfo dirInfo = new DirectoryInfo(dir);

                if (!dirInfo.Exists)
                {
                    dirInfo.Create();
                }

                // Any existing file is deleted before writing the new bytes.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                
                File.WriteAllBytes(path, bytes);
            }
            catch (Exception e)
            {
                Debugger.LogError(string.Format("DelFile or WriteFile Error {0}", e.ToString()));
            }

        }

        /// <summary>
        /// 清除所有文件和文件夹
        /// </summary>
        /// <param name="path"></param>
        public static void DeleteAllFile(string path)
        {

            // Deletes the directory recursively. IOExceptions are logged and swallowed; other
            // exception types propagate to the caller.
            if (!Directory.Exists(path))
            {
                return;
            }

            try
            {
                Directory.Delete(path, true);
            }
            catch (IOException err)
            {
                Debugger.LogError(string.Format("DelectAllFile Error {0}", err.Message));
            }

        }

        public string GetCurrentVersion()
        {
            // Returns m_curVersionInfo as text, the same object that GetServerVersion returns.
            return m_curVersionInfo.ToString();
        }

        public VersionInfo GetServerVersion()
        {
            return m_curVersionInfo;
        }

        public VersionInfo GetSteamVersion()
        {
            // Returns m_localVersionInfo, the numbers settled by the local and streaming version
            // checks.
            return m_localVersionInfo;
        }

        public void LoadStreamAssetTexture(string path, Action<Texture> callback)
        {
            if (Application.platform == RuntimePlatform.Android)
            {
                path = string.Format("{0}/{1}", Application.streamingAssetsPath, path);
            }
            else if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                path = string.Format("file://{0}/{1}", Application.streamingAssetsPath, path);
            }
            else if (Application.platform == RuntimePlatform.WindowsPlayer ||
                     Application.platform == RuntimePlatform.WindowsEditor ||
                     Application.platform == RuntimePlatform.OSXEditor ||
                     Application.platform == RuntimePlatform.OSXPlayer)
            {
                path = string.Format("file:///{0}/{1}", Application.streamingAssetsPath, path);
            }

            StartCoroutine(LoadStreamAssetTex(path, callback));
        }
        

        private IEnumerator LoadStreamAssetTex(string path, Action<Texture> callback)
        {
            WWW www = new WWW(path);
            yield return www;
            
            // On error the request is disposed and the callback is never invoked.
            if (!string.IsNullOrEmpty(www.error))
            {
                www.Dispose();
                yield break;
            }

            if (callback != null)
            {
                callback(www.texture);
            }

            www.Dispose();
        }

        /// <summary>
        /// Returns false on iOS. On Android it returns true when the screen diagonal in inches is
        /// at least 7; for example, 1920x1200 at 320 dpi gives about 2264 px / 320 ≈ 7.08, so true.
        /// If Screen.dpi reports 0, the float division yields infinity and the result is true. All
        /// other platforms return false.
        /// </summary>
        public bool isPad()
        {
            if (Application.platform == RuntimePlatform.IPhonePlayer)
                return false;


            if (Application.platform == RuntimePlatform.Android)
            {

                float num = Mathf.Sqrt((float)(Screen.width * Screen.width + Screen.height * Screen.height)) / Screen.dpi;
                return num >= 7f;
            }
            return false;
        }
        private static object writeFIleLock = new object();


    }
}

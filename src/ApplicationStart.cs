/*
 * Boots the game: Awake records whether this is the first launch, and Start copies inspector
 * settings into the update statics, caps WP8 screens at 720 lines, reads keys from the hash_key
 * resource and initialises resource paths. Control then passes through LoadConfig, which waits for
 * the channel and init config and for read-write permission, to the update manager, whose
 * completion callback calls StartGame. GameStart either loads game code from a packaged assembly
 * on WP8 or adds the MainApp component elsewhere. SDkInit is a separate static entry that wires
 * retrying SDK init callbacks.
 */
using System;
using System.IO;
using System.Collections;
using System.Diagnostics;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public class ApplicationStart : MonoBehaviour
{
    /// <summary>
    /// PlayerPrefs key whose presence marks that the game has run before; only its existence is
    /// checked, never its value.
    /// </summary>
    private const string FirstEnterGameKey = "FirstEnterGameKey";
    public Resource.NetworkType networkType = Resource.NetworkType.LAN;
    public Resource.VersionType versionType = Resource.VersionType.ReleaseCDN;
    public bool islocalPackage = false;
    public bool isUpdate = false;
    public bool isUseSDK = false;

    void Awake()
    {
        // The key is written right after the check, so isFirstEnterGame is set only on the first
        // run while PlayerPrefs lacks it.
        if (!PlayerPrefs.HasKey(FirstEnterGameKey))
        {
            Debugger.Log("------first enter game-----");
            Resource.UpdateManager.isFirstEnterGame = true;
            PlayerPrefs.SetInt(FirstEnterGameKey, 1);
        }

        Screen.fullScreen = true;
    }

    void Start()
    {
        // Only local packages push the inspector values into the UpdateManager statics; otherwise
        // those statics keep whatever they already hold.
        if (islocalPackage)
        {
            Resource.UpdateManager.buildTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Resource.UpdateManager.islocalPackage = islocalPackage;
            Resource.UpdateManager.isUpdate = isUpdate;
            Resource.UpdateManager.networkType = networkType;
            Resource.UpdateManager.versionType = versionType;
            Resource.UpdateManager.isUseSDK = isUseSDK;
        }
        Screen.sleepTimeout = SleepTimeout.NeverSleep;

        if (Application.platform == RuntimePlatform.WP8Player)
        {
            Resolution resolution = Screen.currentResolution;
            int screenWidth = resolution.width;
            int screenHeight = Screen.currentResolution.height;

            //超过720P就把分辨率调到720P
            //超过720P就按照720P的比例把宽度调整出来
            if (screenHeight > 720)
            {
                // Keeps the aspect ratio at a height of 720: a 1920 by 1080 screen gives 1920 /
                // 1080 * 720 = 1280, so the resolution becomes 1280 by 720 full screen.
                int desiredWidth = (int)((float)screenWidth / (float)screenHeight * 720.0f);
                Screen.SetResolution(desiredWidth, 720, true);
            }
        }

        // 读取hash文件压缩密钥
        Resource.ResourcePath.hashFileKey = string.Empty;
        Resource.ResourcePath.hashFullFileKey = string.Empty;
        TextAsset hashKey = Resources.Load("hash_key", typeof(TextAsset)) as TextAsset;
        if (null != hashKey)
        {
            // The resource needs at least three non-empty lines, each with a colon; the second
            // colon-separated field is the value, and the literal null leaves the matching key
            // empty. A missing line or colon throws here.
            string[] strs = hashKey.text.Split(new char[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
            string hashKeyStr = strs[0].Split(new char[] { ':' })[1];

            if (!hashKeyStr.Equals("null"))
            {
                Resource.ResourcePath.hashFileKey = hashKeyStr;
            }
            Debugger.Log(string.Format("----hash file key----:{0}", hashKeyStr));
            string hashFullKeyStr = strs[1].Split(new char[] { ':' })[1];
            if (!hashFullKeyStr.Equals("null"))
            {
                Resource.ResourcePath.hashFullFileKey = hashFullKeyStr;
            }
            string updateConfigKeyStr = strs[2].Split(new char[] { ':' })[1];
            if (!updateConfigKeyStr.Equals("null"))
            {
            }
            Debugger.Log(string.Format("----hash full file key----:{0}", hashFullKeyStr));
        }
        
        // Both keys are reset and set before ResourcePath.Init and the update flow run.
        Resource.ResourcePath.Init();
        // StartGame runs only after LoadConfig finishes and the update manager then signals
        // completion through its own callback.
        StartCoroutine(LoadConfig(delegate(){
            Resource.UpdateManager.Instance.OnStart(delegate() {
                StartGame();
            });
        }));
    }

    IEnumerator LoadConfig(Resource.UpdateFinishCallback callback)
    {
        yield return StartCoroutine(ChannelConfig.LoadChannelFlag());
        yield return StartCoroutine(Resource.AppUpdateManager.LoadInitConfig());

        // Polls once per frame, with no timeout, until the SDK reports read-write access, then
        // hands control to the callback.
        bool bAllowReadWrite = false;
        while (!bAllowReadWrite)
        {
            bAllowReadWrite = PluginSDK.NxSDKInterfaceInit.Instance.isAllowReadWrite();
            yield return 0;
        }
        callback();
    }

    void OnDestroy()
    {
    }

    private void StartGame()
    {
        Debugger.Log("----StartGame----");
        StartCoroutine(GameStart());
    }

    public static void SDkInit()
    {
        if (Resource.UpdateManager.isUseSDK)
        {
            // Success clears both handlers; failure calls Init again while they stay attached, so
            // initialisation repeats until a success arrives.
            PluginSDK.NxSyvemexSDKInit.Instance.onInitSuccess = OnSDKInitSuccess;
            PluginSDK.NxSyvemexSDKInit.Instance.onInitFailed = OnSDKInitFailed;
            PluginSDK.NxSDKInterfaceInit.Instance.Init();
        }
    }

    private static void OnSDKInitSuccess()
    {
        PluginSDK.NxSyvemexSDKInit.Instance.onInitSuccess = null;
        PluginSDK.NxSyvemexSDKInit.Instance.onInitFailed = null;
        Debugger.Log("---------SDK Init Success------");
    }

    private static void OnSDKInitFailed(string msg)
    {
        Debugger.Log("---------SDK Init Failed, Re Init SDK------");
        PluginSDK.NxSDKInterfaceInit.Instance.Init();
    }

    IEnumerator GameStart()
    {
        if (Application.platform == RuntimePlatform.WP8Player)
        {
            Resource.UpdateStateMVo m_state = Resource.UpdateProcessView.GetUpdateState();
            if (m_state != null)
                m_state.m_updateState = Resource.UpdateState.LoadDll;

            string fileName = "Code/Assembly-CSharp";
            string streamingPath = Resource.ResourcePath.GetStreamPath(fileName);
            string decompressPath = Resource.ResourcePath.GetDecompressPath(fileName);
            string loadPath = "file://" + decompressPath;

            //先从StreamingAssets目录读取DLLzip，如果存在就copy一份到缓存目录，降低包体
            WWW www = null;
            // The first run copies the packaged code from StreamingAssets into the writable path;
            // later runs read that copy directly. If the copy fails, www stays null and the
            // writable path is tried anyway.
            if (!File.Exists(decompressPath))
            {
                WWW w = new WWW(streamingPath);
                yield return w;
                if (w.error != null)
                {
                    Debugger.LogError("----download streaming code error----:" + streamingPath + " " + w.error);
                    w.Dispose();
                }
                else
                {
                    Debugger.Log("-----load streaming code finish-----");
                    www = w;
                    Resource.UpdateManager.CreateFile(decompressPath, w.bytes);
                }
            }

            // 从可写目录读取DLL
            if (www == null)
            {
                www = new WWW(loadPath);
                yield return www;
            }

            if (www.error != null)
            {
                Debugger.LogError("----download local code error----:" + loadPath + " " + www.error);
                www.Dispose();
            }
            else
            {
                Debugger.Log("-----load local code start-----");

                //assets文件还原操作
                byte[] bytes = new byte[www.bytes.Length - 8];
                // Drops four bytes from each end before building the bundle: a 108-byte file
                // yields 100 bytes copied from offset 4.
                Array.Copy(www.bytes, 4, bytes, 0, bytes.Length);
                AssetBundle ab = AssetBundle.CreateFromMemoryImmediate(bytes);
                TextAsset asset = ab.mainAsset as TextAsset;

                if(m_state != null)
                    m_state.m_updateState = Resource.UpdateState.LoadDll2;
                yield return new WaitForSeconds(0.1f);

                // The bundle is unloaded only after the assembly has been built from the text
                // asset's bytes.
                Assembly assembly = Assembly.Load(asset.bytes);
                ab.Unload(true);
                www.Dispose();
                if (m_state != null)
                    m_state.m_updateState = Resource.UpdateState.LoadDll3;
                yield return new WaitForSeconds(0.1f);

                Type mainScript = assembly.GetType("Dalmedex.NX.Main");
                if (m_state != null)
                    m_state.m_updateState = Resource.UpdateState.LoadDll4;
                yield return new WaitForSeconds(0.1f);

                // Adding the type found by name starts the loaded code as a component on this
                // object.
                this.gameObject.AddComponent(mainScript);
                if (m_state != null)
                    m_state.m_updateState = Resource.UpdateState.MainCSAwake;
                yield return new WaitForSeconds(0.1f);
                Debugger.Log("-----load local code finish-----");
            }
        }
        else
        {
            // Other platforms add the component by its type name instead of loading an assembly.
            this.gameObject.AddComponent("MainApp");
        }
    }

    /// <summary>
    /// Walks the tree depth first and returns full paths of files only; directories are not listed,
    /// and an empty directory adds nothing.
    /// </summary>
    private List<string> GetAllFiles(DirectoryInfo dirInfo)
    {
        List<string> filelist = new List<string>();
        FileSystemInfo[] fsInfo = dirInfo.GetFileSystemInfos();
        foreach (FileSystemInfo info in fsInfo)
        {
            if (info is DirectoryInfo) //如果是文件夹，递归调用方法，获得子目录文件
            {
                filelist.AddRange(GetAllFiles(info as DirectoryInfo));
            }
            else //如果是文件，直接添加文件路径
            {
                filelist.Add(info.FullName);
            }
        }
        return filelist;
    }

    void OnApplicationFocus()
    {
    }

    void OnApplicationPause()
    {
    }

    void OnApplicationQuit()
    {
    }
}

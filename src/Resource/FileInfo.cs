/*
 * Builds the locations of asset bundles and holds the records used while loading them and while
 * updating resources. ResourcePath.Init must run first. It reads the static hash keys to choose a
 * platform streaming folder, then loads the optional moveABList text into a map of moved and
 * merged bundles, then picks a server root. After that, GetAssetsPath, GetStreamPath and
 * GetHashFileName each turn a logical bundle name into a real path or file name. They try the
 * moved-file map first, then the per-file hash key, then the whole-file hash key, and finally the
 * plain name. AssetBundleFileInfo tracks one loaded bundle, its download, its dependencies and its
 * reference counts until Unload clears them.
 */
namespace Resource
{
	using System;
	using Object = UnityEngine.Object;
	using AssetBundle = UnityEngine.AssetBundle;
	using WWW = UnityEngine.WWW;
	using System.Collections.Generic;
	using UnityEngine;
	using System.IO;
	using System.Security.Cryptography;
	using System.Text;
    using LitJson;
    /// <summary>
    /// 更新文件信息。
    /// </summary>
	public class UpdateFileInfo
	{   
		public string name = string.Empty;
		
		public string md5 = string.Empty;
		
		public int size = 0;
		
		public int type = 0;

        /// <summary>
        /// 是否热更（1，表示不是）
        /// </summary>
        public int updateFlag = 0;
        /// <summary>
        /// 按文件下载重要性排序的序号（1最优先）
        /// </summary>
        public int sortId = 0;


		/// <summary>
		/// Copies every argument into the field of the same name without checking it.
		/// </summary>
		public UpdateFileInfo(string name,string md5,int size,int type,int updateFlag, int sortId)
		{
			this.name = name;

			this.md5 = md5;

			this.size = size;

			this.type = type;
            this.updateFlag = updateFlag;
            this.sortId = sortId;
		}
	}
	/// <summary>
	/// AB文件信息。
	/// </summary>
	public class AssetBundleFileInfo
	{
        /// <summary>
        /// Set back to null by Unload when it is called with isAll true.
        /// </summary>
        public UnityEngine.Object obj;
        /// <summary>
        /// 实际打进AssetBundle的路径(不是UI/BasePanels)。
        /// </summary>
		public string path;
        
        /// <summary>
        /// When not null, Unload calls Unload on it and drops the reference after a full unload.
        /// </summary>
        public AssetBundle bundle;
		
		/// <summary>
		/// 说明：当前AssetBundle实际路径，是否已经由外部赋值。及需不需要卸载。
		/// </summary>
		public bool isUnload = true;

        /// <summary>
        /// assetBundle下载对象
        /// </summary>
        public WWW www;

        /// <summary>
        /// assetBundle二进制数
        /// </summary>
        public byte[] bytes;

        /// <summary>
        /// 记录直接依赖项
        /// </summary>
        public List<AssetBundleFileInfo> depList;

        /// <summary>
        /// 从本地缓存加载（需要缓存备份增删）
        /// </summary>
        public bool isCached;

        /// <summary>
        /// 引用次数（依赖引用）
        /// </summary>
        public int bundleRefCount;

        /// <summary>
        /// 引用次数（_assetCount）
        /// </summary>
        public int assetRefCount;

        /// <summary>
        /// Read-only once built; only the constructor can set it.
        /// </summary>
        private bool _isCreateFile;
        public bool IsCreateFile
        {
            get
            {
                return this._isCreateFile;
            }
        }

        /// <summary>
        /// The path is stored as given, and both flags default so that a plain new
        /// AssetBundleFileInfo(path) gets isUnload true and isCreateFile false.
        /// </summary>
        public AssetBundleFileInfo(string path, bool isUnload = true, bool isCreateFile = false)
        {
            this.path = path;
            this.isUnload = isUnload;
            this._isCreateFile = isCreateFile;
        }

        /// <summary>
        /// Both reference counts go to zero whatever isAll is, so a caller that still holds a
        /// reference must count again afterwards. With isAll false the bundle and obj fields stay
        /// set after the bundle's Unload call, and only the WWW is released.
        /// </summary>
        public void Unload(bool isAll = true)
        {
            this.bundleRefCount = 0;
            this.assetRefCount = 0;
            if (this.bundle != null)
            {
                this.bundle.Unload(isAll);  
                if (isAll)
                {
                    //记录此对象已销毁
                    this.bundle = null;
                    this.obj = null;
                }
            }

            // The download object is disposed and cleared on every call, even when no bundle was
            // created from it.
            if (this.www != null)
            {
                this.www.Dispose();
                this.www= null;
            }
        }
	}
    /// <summary>
    /// 资源管理
    /// </summary>
    public class ResourcePath
    {
       
        /// <summary>
        /// Added to each logical name to form its file name; for example "ui/main" becomes
        /// "ui/main.assetbundle".
        /// </summary>
        public const string assetBundleSuffix = ".assetbundle";
        public const string lzmaSuffix = ".7z";
        private static string resUrl = string.Empty;

        /// <summary>
        /// Empty until Init runs. On platforms not matched in Init it stays empty, and paths built
        /// from it are then just relative names.
        /// </summary>
        private static string _streamingPath = string.Empty;
        private static string _localPath = string.Empty;
        private static string _serverPath = string.Empty;
        /// <summary>
        /// 文件混淆后使用的key
        /// </summary>
        public static string hashFileKey = string.Empty;
        /// <summary>
        /// 所有文件混淆使用的key
        /// </summary>
        public static string hashFullFileKey = string.Empty;
        /// <summary>
        /// Set true only by ParseABMoveFile when the move list has more than one non-empty line.
        /// While true it overrides both hash keys in every path method.
        /// </summary>
        private static bool _hasMoveStreamFile;
        /// <summary>
        /// Maps a logical name to its move or merge record. It stays null when no move list was
        /// parsed.
        /// </summary>
        private static Dictionary<string, MergeFileVo> _mapMoveABPaths;
        /// <summary>
        /// hashFullFileKey must be assigned before this call, because it decides which streaming
        /// folder is used. GetAssetsPath and the other path builders read the values set here, so
        /// they give empty prefixes if they are called first.
        /// </summary>
        public static void Init()
        {
            _streamingPath = string.Empty;
            if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.Android)
            {
                if (string.IsNullOrEmpty(hashFullFileKey))
                {
                    _streamingPath = string.Format("{0}{1}", UnityEngine.Application.streamingAssetsPath, "/Android/");
                }
                else
                {
                    _streamingPath = string.Format("{0}/{1}/",UnityEngine.Application.streamingAssetsPath,hashFullFileKey);
                }
            }
            else if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.IPhonePlayer)
            {
                if (string.IsNullOrEmpty(hashFullFileKey))
                {
                    _streamingPath = string.Format("{0}{1}{2}", "file://", UnityEngine.Application.streamingAssetsPath, "/IOS/");
                }
                else
                {
                    _streamingPath = string.Format("{0}{1}/{2}/", "file://", UnityEngine.Application.streamingAssetsPath,hashFullFileKey);
                }
            }
            else if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.WindowsPlayer
                    || UnityEngine.Application.platform == UnityEngine.RuntimePlatform.WindowsEditor
                    || UnityEngine.Application.platform == UnityEngine.RuntimePlatform.OSXPlayer
                    || UnityEngine.Application.platform == UnityEngine.RuntimePlatform.OSXEditor)
            {
                if (string.IsNullOrEmpty(hashFullFileKey))
                {
                    _streamingPath = string.Format("{0}{1}{2}", "file:///", UnityEngine.Application.streamingAssetsPath, "/Window/");
                }
                else
                {
                    _streamingPath = string.Format("{0}{1}/{2}/", "file:///", UnityEngine.Application.streamingAssetsPath,hashFullFileKey);
                }
            }
            // The writable folder where downloaded or unpacked bundles are looked up first on
            // mobile.
            _localPath = UnityEngine.Application.persistentDataPath + "/";
            //解析文件移动记录
            TextAsset textConfig = Resources.Load<TextAsset>("moveABList");
            // If the resource is missing, the move map stays null and hasMoveStreamFile keeps its
            // earlier value.
            if (textConfig != null)
            {
                ParseABMoveFile(textConfig);
            }
            // Cleared first, so any network and version combination not matched below leaves the
            // server root empty until something assigns serverPath.
            _serverPath = string.Empty;
            //初始化serverPath其他部分在UpdateManager
            //根据配制文件替换url
            if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.Android)
            {
                // Reads the network and version type from UpdateManager, so those must already be
                // set when Init runs.
                if (UpdateManager.networkType == NetworkType.LAN)
                {
                    if (UpdateManager.versionType == VersionType.Stable)
                    {
                        _serverPath = "http://192.168.2.208/Android_release/";
                    }
                    else if (UpdateManager.versionType == VersionType.DebugWAN2LAN)
                    {
                        _serverPath = "http://192.168.2.208/Android/";
                    }
                    else if (UpdateManager.versionType == VersionType.DebugLAN2LAN)
                    {
                        _serverPath = "http://192.168.30.208/Android/";
                    }
                }
                else if (UpdateManager.networkType == NetworkType.WAN)
                {
                    if (UpdateManager.versionType == VersionType.Stable)
                    {
                        _serverPath = "http://203.0.113.10:8060/Android/";
                    }

                    // This is a separate if rather than an else if, but because the two version
                    // values differ, at most one of the two assignments takes effect.
                    if (UpdateManager.versionType == VersionType.CopyRight)
                    {
                        _serverPath = "http://203.0.113.20/resource/Android_branch/";
                    }

                }
            }
            else if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.IPhonePlayer)
            {
                if (UpdateManager.networkType == NetworkType.LAN)
                {
                    if (UpdateManager.versionType == VersionType.DebugWAN2LAN)
                    {
                        _serverPath = "http://192.168.2.208/IOS/";
                    }
                    else if (UpdateManager.versionType == VersionType.DebugLAN2LAN)
                    {
                        _serverPath = "http://192.168.30.208/IOS/";
                    }
                    else if (UpdateManager.versionType == VersionType.Stable)
                    {
                        _serverPath = "http://192.168.2.208/IOS_release/";
                    }
                }
                else if (UpdateManager.networkType == NetworkType.WAN)
                {
                    if (UpdateManager.versionType == VersionType.Stable)
                    {
                        _serverPath = "http://203.0.113.10:8060/IOS/";
                    }
                    if (UpdateManager.versionType == VersionType.CopyRight)
                    {
                        _serverPath = "http://203.0.113.20/resource/IOS_branch/";
                    }
                }
            }

        }
        /// <summary>
        /// 根据配置文件解析
        /// </summary>
        public static string GetAssetsPath(string fileName)
        {
            string result = string.Empty;
            // Every branch except the two hashed ones uses this name with its suffix appended.
            string relaFilename = string.Format("{0}{1}", fileName, assetBundleSuffix);
            // Each platform picks the first rule that applies, in this order: a file already
            // unpacked locally (mobile only), then the moved-file layout, then the per-file hash,
            // then the whole-file hash, then the plain streaming path.
            if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.Android)
            {
                //解压到本地
                if (File.Exists(localPath + relaFilename))
                {
                    result = string.Format("{0}{1}{2}",
                        "file://",
                        localPath,
                        relaFilename);
                }
                else if (hasMoveStreamFile)
                {
                    // When files were moved, the plain relative name under the streaming folder is
                    // used. A name's own entry in the move map is not looked up here.
                    result = string.Format("{0}{1}",
                        streamingPath,
                        relaFilename);
                }
                //文件混淆
                else if (!string.IsNullOrEmpty(hashFileKey))
                {
                    // Only the last path segment is hashed and the folder part is kept. For
                    // "ui/main" the folder is "ui/" and the name is "main". For a name with no
                    // '/', LastIndexOf gives -1, so the folder is empty and the whole name is
                    // hashed.
                    string floder = fileName.Substring(0, fileName.LastIndexOf('/') + 1);
                    string name = fileName.Substring(fileName.LastIndexOf('/')+1);
                    string cotext =string.Format("{0}_{1}", hashFileKey, name);
                    result = string.Format("{0}{1}{2}{3}", streamingPath, floder, GetMD532(cotext), assetBundleSuffix);
                }
                else if (!string.IsNullOrEmpty(hashFullFileKey))
                {
                    // The whole logical name, folders included, is hashed into one flat file name
                    // directly under the streaming folder.
                    string cotext = string.Format("{0}_{1}", hashFullFileKey, fileName);
                    result = string.Format("{0}{1}{2}", streamingPath, GetMD532(cotext), assetBundleSuffix);
                }
                else
                {
                    result = string.Format("{0}{1}",
                       streamingPath,
                       relaFilename);
                }
            
               
            }
            else if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.IPhonePlayer)
            {
                //解压到本地
                if (File.Exists(localPath + relaFilename))
                {
                    result = string.Format("{0}{1}{2}",
                        "file://",
                        localPath,
                        relaFilename);
                }
                else if (hasMoveStreamFile)
                {
                    result = string.Format("{0}{1}",
                        streamingPath,
                        relaFilename);
                }
                //文件混淆
                else if (!string.IsNullOrEmpty(hashFileKey))
                {
                    string floder = fileName.Substring(0, fileName.LastIndexOf('/') + 1);
                    string name = fileName.Substring(fileName.LastIndexOf('/')+1);
                    string cotext = string.Format("{0}_{1}", hashFileKey, name);
                    result = string.Format("{0}{1}{2}{3}", streamingPath, floder, GetMD532(cotext), assetBundleSuffix);
                }
                else if (!string.IsNullOrEmpty(hashFullFileKey))
                {
                    string cotext = string.Format("{0}_{1}", hashFullFileKey, fileName);
                    result = string.Format("{0}{1}{2}", streamingPath, GetMD532(cotext), assetBundleSuffix);
                }
                else
                {
                    result = string.Format("{0}{1}",
                       streamingPath,
                       relaFilename);
                }
            }
            else if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.WindowsPlayer
                    || UnityEngine.Application.platform == UnityEngine.RuntimePlatform.WindowsEditor
                    || UnityEngine.Application.platform == UnityEngine.RuntimePlatform.OSXPlayer
                    || UnityEngine.Application.platform == UnityEngine.RuntimePlatform.OSXEditor)
            {
                // On desktop and in the editor the local folder is never checked, so the streaming
                // folder is always used.
                if (hasMoveStreamFile)
                {
                    result = string.Format("{0}{1}",
                      streamingPath,
                      relaFilename);
                }
                //文件混淆
                else if (!string.IsNullOrEmpty(hashFileKey))
                {
                    string floder = fileName.Substring(0, fileName.LastIndexOf('/') + 1);
                    string name = fileName.Substring(fileName.LastIndexOf('/')+1);
                    string cotext = string.Format("{0}_{1}", hashFileKey, name);
                    result = string.Format("{0}{1}{2}{3}", streamingPath, floder, GetMD532(cotext), assetBundleSuffix);
                }
                else if (!string.IsNullOrEmpty(hashFullFileKey))
                {
                    string cotext = string.Format("{0}_{1}", hashFullFileKey, fileName);
                    result = string.Format("{0}{1}{2}", streamingPath, GetMD532(cotext), assetBundleSuffix);
                }
                else
                {
                    result = string.Format("{0}{1}",
                       streamingPath,
                       relaFilename);
                }
            }
            // Stays empty when the platform matches none of the branches.
            return result;
        }
       
        public static string streamingPath
        {
            get { return _streamingPath; }
        }
        public static string localPath
        {
            get { return _localPath; }
        }
        /// <summary>
        /// Writable from outside, so the server root chosen in Init can be replaced or completed
        /// later.
        /// </summary>
        public static string serverPath
        {
            get { return _serverPath; }
            set { _serverPath = value; }
        }

        /// <summary>
        /// 是否以移动了部分文件
        /// </summary>
        public static bool hasMoveStreamFile
        {
            get { return _hasMoveStreamFile; }
        }
        /// <summary>
        /// Applies the same rules as GetAssetsPath but skips the local-file check, so it always
        /// points into the streaming folder even when an unpacked copy exists.
        /// </summary>
        public static string GetStreamPath(string path)
        {
            string result = string.Empty;
            if (hasMoveStreamFile)
            {
                string relaFilename = string.Format("{0}{1}", path, assetBundleSuffix);
                result = string.Format("{0}{1}", streamingPath, relaFilename);
            }
            else if (!string.IsNullOrEmpty(hashFileKey))
            {
                string floder = path.Substring(0, path.LastIndexOf('/') + 1);
                string name = path.Substring(path.LastIndexOf('/')+1);
                string cotext = string.Format("{0}_{1}", hashFileKey, name);
                result= string.Format("{0}{1}{2}{3}",streamingPath, floder, GetMD532(cotext), assetBundleSuffix);
            }
            else if (!string.IsNullOrEmpty(hashFullFileKey))
            {
                string cotext = string.Format("{0}_{1}", hashFullFileKey, path);
                result = string.Format("{0}{1}{2}", streamingPath, GetMD532(cotext), assetBundleSuffix);
            }
            else
            {
                result = string.Format("{0}{1}{2}", 
                    streamingPath, 
                    path, 
                    assetBundleSuffix);
            }
            return result;
        }
        /// <summary>
        /// Always points to the persistent folder with the suffix added, whether or not the file
        /// exists there.
        /// </summary>
        public static string GetDecompressPath(string path)
        {
            string result = string.Empty;
            result = string.Format("{0}{1}{2}", localPath, path, assetBundleSuffix);
            return result;
        }     
        /// <summary>
        /// Returns a bare name with no folder and no suffix when a key is used. Unlike
        /// GetStreamPath, the per-file key here is hashed with the full fileName, folders included.
        /// If nothing applies, the input is returned unchanged.
        /// </summary>
        public static string GetHashFileName(string fileName)
        {
            string result = fileName;
            if (hasMoveStreamFile)
            {
                // Only entries of type 0 change the name; any other name comes back as given.
                result = GetMoveABPath(fileName);
            }
            else if (!string.IsNullOrEmpty(hashFileKey))
            {
                string cotext =string.Format("{0}_{1}", hashFileKey, fileName);
                result = GetMD532(cotext);
            }
            else if (!string.IsNullOrEmpty(hashFullFileKey))
            {
                string cotext = string.Format("{0}_{1}", hashFullFileKey, fileName);
                result = GetMD532(cotext);
            }
            Debugger.Log("==GetHashFileName:{0},{1}===", fileName, result);
            return result;
        }
        /// <summary>
        /// Returns a record only for entries of type 1 and null otherwise. It reads _mapMoveABPaths
        /// directly, so it relies on a move list having been parsed in Init.
        /// </summary>
        public static MergeFileVo GetMergeInfo(string path)
        {
            MergeFileVo mergeInfo = null;
            MergeFileVo info=null; 
            if (_mapMoveABPaths.TryGetValue(path, out info)&&info.type==1)
            {
                mergeInfo = info;
            }
            return mergeInfo;
        }
        /// <summary>
        /// Expects lines of the form type;key;path;start;end. The second field becomes the map key,
        /// and extra fields after the fifth are ignored.
        /// </summary>
        private static void ParseABMoveFile(TextAsset txtAsset)
        {
            // Splitting on both CR and LF while removing empty entries accepts both line-ending
            // styles without leaving blank lines behind.
            string[] lines = txtAsset.text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // A list with one line or none disables the moved layout and leaves the map unset.
            if (lines.Length <= 1)
            {
                _hasMoveStreamFile = false;
                return;
            }
            _mapMoveABPaths = new Dictionary<string, MergeFileVo>();
            for (int i = 0; i < lines.Length; i++)
            {
                // The first line is not skipped by position; like any other line, it is dropped
                // only if it has fewer than five fields.
                if (lines[i].Length <= 1) continue;
                string[] strs = lines[i].Split(new char[] { ';' });
                if (strs.Length < 5) continue;
                string keyPath = strs[1];
                MergeFileVo info = new MergeFileVo();
                // Byte.Parse and int.Parse throw on text that is not a number, and that exception
                // leaves Init without setting _serverPath.
                info.type = Byte.Parse(strs[0]);
                info.path = strs[2];
                info.start = int.Parse(strs[3]);
                info.end = int.Parse(strs[4]);
                // When a key appears twice, the later line replaces the earlier one.
                _mapMoveABPaths[keyPath] = info;
            }
            // Set even if every line was skipped, in which case the map stays empty and lookups
            // fall back to the given name.
            _hasMoveStreamFile = true;
        }
        /// <summary>
        /// Hashes the UTF-8 bytes of the input with MD5 to make the file names used by both key
        /// rules.
        /// </summary>
        private static string GetMD532(string str1)
        {
            MD5 md5 = MD5.Create();
            byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(str1));
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // The format "x" writes a byte below 16 as one digit (for example 10 gives "a"),
                // so the result can be shorter than 32 characters.
                sb.Append(hash[i].ToString("x"));
            }
           
            return sb.ToString().ToLower();
        }
        private static string GetMoveABPath(string oldPath)
        {
            MergeFileVo mergeInfo;
            // Entries of type 1 are left to GetMergeInfo; for this lookup they count as not moved.
            if (_mapMoveABPaths.TryGetValue(oldPath, out mergeInfo) && mergeInfo.type == 0)
            {
                return mergeInfo.path;
            }
            return oldPath;
        }
    }

    /// <summary>
    /// One parsed line of the move list. Type 0 gives a replacement path through GetMoveABPath, and
    /// type 1 is returned whole by GetMergeInfo along with its start and end numbers.
    /// </summary>
    public class MergeFileVo
    {
        public byte type;
        public string path;
        public int start;
        public int end;
    }
    /// <summary>
    /// A plain data holder with no logic; every field is public and starts at zero.
    /// </summary>
    public class UpdateStateMVo
    {
        public UpdateState m_updateState;
        public float m_totalUpdateSize;
        public float m_currentUpdateSize;
        public int m_totalUpdateCount;
        public int m_currentUpdateCount;
        public int m_totalUncompressSize;
        public int m_currentUncompressSize;
        public float m_currentDownloadPercentages;
        public int m_currentBytesDownloaded;
    }
    public class VersionInfo
    {
        /// <summary>
        /// 包号
        /// </summary>
        public int apkVersion;
        /// <summary>
        /// 资源包版本
        /// </summary>
        public int assetVersion;
        /// <summary>
        /// Splits assetVersion into decimal digits. For example, apkVersion 5 with assetVersion
        /// 1234567 gives hotfix 12%10=2, resType 123%10=3 and minor 4567, so the text is "5.2.3
        /// build:4567". Digits above the hundred-thousands place are dropped.
        /// </summary>
        public override string ToString()
        {
            int hotfix = assetVersion / 100000 %10;
            int resType = assetVersion / 10000 % 10;
            int minor = assetVersion % 10000;
            string result = string.Format("{0}.{1}.{2} build:{3}", apkVersion, hotfix, resType, minor);
           
            return result;
        }
    }
}

/*
 * Runs the whole start-up through ApplicationStart against the Host's local server. It checks the
 * init request, the version comparison and bundle downloads, and the handover to the main app.
 * Variants cover the iPhone and WP8 paths, a local init file, the no-update flag, a stale init
 * URL, a different version type, a newer bundled APK and a raised APK code version. Most tests run
 * frames until "MainApp started" is logged and then inspect the log, the server requests,
 * PlayerPrefs and the persistent folder.
 */
using System;
using System.IO;
using Resource;
using UnityEngine;
using Xunit;

// Jobs 1 to 3 and 5: the start-up as the program runs it, from ApplicationStart.
public class LaunchTests
{
    [Fact]
    public void LaunchShowsViewAsksInitDataUpdatesAndHandsOverToMainApp()
    {
        using (Host host = new Host())
        {
            host.Launch();
            // Start-up counts as complete only once the main app is logged and the loading view
            // has been hidden.
            host.Assert(host.Run(() => host.Logged("MainApp started") && !UpdateProcessView._instance.gameObject.activeSelf), "launch");
            Assert.True(host.Logged("[SDK] Init"));
            Assert.True(host.Logged("---------SDK Init Success------"));
            Assert.True(host.Logged("[UILabel Label] 로드설정 대기 중"));
            // The init POST must carry the channel, a time stamp, the language, a sign and the
            // platform name. The reply's CDN then sets serverPath.
            Assert.True(host.Server.Got("POST /platform/init channel=nxtest&time="));
            Assert.True(host.Server.Got("&language=ko&sign="));
            Assert.True(host.Server.Got("&system=WindowsPlayer"));
            Assert.Equal(host.Server.Url + "Window/", ResourcePath.serverPath);
        }
    }

    [Fact]
    public void ServerUpdateDownloadsChangedBundlesAndNextLaunchDownloadsNothing()
    {
        using (Host host = new Host())
        {
            host.Launch();
            host.Assert(host.RunUntilLogged("MainApp started"), "first launch");
            // These five bundles are on the server with newer content, so each one must be stored
            // byte for byte. UIUpdate is unchanged and must not be downloaded.
            foreach (string bundle in new[] { "UIAtla/AtlasCommonB1", "UIAtla/AtlasMainMenuB", "Data/GameData", "version", "assetList" })
            {
                Assert.Equal(host.Server.Files["/Window/" + bundle + ".assetbundle"], File.ReadAllBytes(host.Persistent(bundle + ".assetbundle")));
            }
            Assert.False(File.Exists(host.Persistent("UIPrefabs/UIUpdate.assetbundle")));
            Assert.True(AssetListManager.isAssetListUpdateSuc);
            // The current version follows the server's assetVersion 101, while the streaming
            // version stays at 100.
            Assert.Equal("1.0.0 build:101", UpdateManager.Instance.GetCurrentVersion());
            Assert.Equal(100, UpdateManager.Instance.GetSteamVersion().assetVersion);

            // Restart keeps the persistent folder and PlayerPrefs, so the second launch fetches
            // only version.assetbundle and finds nothing to download.
            host.Restart();
            host.Launch();
            host.Assert(host.RunUntilLogged("MainApp started"), "second launch");
            Assert.True(host.Server.Got("GET /Window/version.assetbundle"));
            Assert.False(host.Server.Got("GET /Window/assetList.assetbundle"));
            Assert.False(host.Server.Got("GET /Window/UIAtla"));
        }
    }

    [Fact]
    public void IPhoneLaunchReadsItsOwnFolderAndDecodesTheEncryptedInitData()
    {
        using (Host host = new Host(RuntimePlatform.IPhonePlayer))
        {
            host.Launch();
            host.Assert(host.RunUntilLogged("MainApp started"), "launch");
            // On iPhone, the init request adds a key, and the encrypted reply must decode to the
            // CDN URL. The streaming version is read from the IOS folder.
            Assert.True(host.Server.Got("&system=IPhonePlayer&key="));
            Assert.True(host.Logged("-----decode http post json-----: {\"code\":\"200\",\"data\":{\"CDN\":\"" + host.Server.Url + "Window/\""));
            Assert.True(host.Logged("---streamingVersionPath---: file://" + host.Streaming("IOS/version.assetbundle")));
            Assert.True(File.Exists(host.Persistent("Data/GameData.assetbundle")));
        }
    }

    [Fact]
    public void Wp8GameStartLoadsCodeBundleAndAddsItsMain()
    {
        using (Host host = new Host())
        {
            // The fake code bundle is the test assembly with four filler bytes before it and four
            // after it.
            byte[] code = File.ReadAllBytes(typeof(Dalmedex.NX.Main).Assembly.Location);
            byte[] bundle = new byte[code.Length + 8];
            Array.Copy(code, 0, bundle, 4, code.Length);
            Directory.CreateDirectory(host.Streaming("Window/Code"));
            File.WriteAllBytes(host.Streaming("Window/Code/Assembly-CSharp.assetbundle"), bundle);
            host.Launch();
            // The loading view's assets come from the Window folder; the rest of the run is the WP8 player's.
            host.Assert(host.Run(() => UpdateProcessView._instance != null), "view");
            Application.platform = RuntimePlatform.WP8Player;
            host.Assert(host.RunUntilLogged("-----load local code finish-----"), "WP8 start");
            Assert.True(host.Logged("Dalmedex.NX.Main started"));
            Assert.Equal(bundle, File.ReadAllBytes(host.Persistent("Code/Assembly-CSharp.assetbundle")));
            Assert.False(host.Logged("MainApp started"));
            // The WP8 path stops at MainCSAwake and never logs MainApp, after copying the code
            // bundle to the persistent folder.
            Assert.Equal(UpdateState.MainCSAwake, UpdateProcessView.GetUpdateState().m_updateState);
        }
    }

    [Fact]
    public void LocalInitFileComparesBundledFilesWithoutTheServer()
    {
        using (Host host = new Host())
        {
            // With "local" in initurl.txt, the init JSON is read from initJsonConfig.txt. No
            // request reaches the server, nothing is downloaded, and the version stays at build
            // 100.
            host.Edit("initurl.txt", "server", "local");
            host.Launch();
            host.Assert(host.RunUntilLogged("MainApp started"), "launch");
            Assert.True(host.Logged("-----http post json-----: " + File.ReadAllText(host.Streaming("initJsonConfig.txt"))));
            Assert.Empty(host.Server.Requests);
            Assert.False(Directory.Exists(host.Persistent("UIAtla")));
            Assert.Equal("1.0.0 build:100", UpdateManager.Instance.GetCurrentVersion());
        }
    }

    [Fact]
    public void NoUpdateFlagStartsTheGameWithoutComparingVersions()
    {
        using (Host host = new Host())
        {
            // The flags are set on the returned ApplicationStart before any frame runs, so
            // start-up reads them from the first frame.
            ApplicationStart start = host.Launch();
            start.islocalPackage = true;
            start.isUpdate = false;
            start.networkType = NetworkType.WAN;
            host.Assert(host.RunUntilLogged("MainApp started"), "launch");
            Assert.True(host.Server.Got("POST /platform/init"));
            // With isUpdate false, the init POST is still sent, but no version file is fetched and
            // the SDK is never initialised.
            Assert.False(host.Server.Got("GET "));
            Assert.False(host.Logged("[SDK] Init"));
        }
    }

    [Fact]
    public void OutdatedInitUrlDateSwitchesToTheBackupUrlAndServerInit()
    {
        using (Host host = new Host())
        {
            // Moves the date in initurl.txt 366 days into the past, which switches the init
            // request to init_back. The "local" edit is then overridden, and the server is still
            // used for versions.
            host.Edit("initurl.txt", "2026-12-01", DateTime.Now.AddDays(-366).ToString("yyyy-MM-dd"));
            host.Edit("initurl.txt", "server", "local");
            host.Launch();
            host.Assert(host.RunUntilLogged("MainApp started"), "launch");
            Assert.True(host.Server.Got("POST /platform/init_back "));
            Assert.False(host.Server.Got("POST /platform/init "));
            Assert.True(host.Server.Got("GET /Window/version.assetbundle"));
        }
    }

    [Fact]
    public void DifferentServerVersionTypeDownloadsAtTheSameAssetVersion()
    {
        using (Host host = new Host())
        {
            // The same assetVersion with a different type still causes a download, and the new
            // type, 1, is stored in PlayerPrefs.
            host.Server.Set("/Window/version.assetbundle", "apkVersion:1:type:1\nassetVersion:100\n");
            host.Launch();
            host.Assert(host.RunUntilLogged("MainApp started"), "launch");
            Assert.True(host.Logged("=======asset type not same======="));
            Assert.True(File.Exists(host.Persistent("Data/GameData.assetbundle")));
            Assert.Equal(1, PlayerPrefs.GetInt("_ServerVersionType_"));
        }
    }

    [Fact]
    public void NewerBundledApkDeletesOldDownloadsBeforeComparing()
    {
        using (Host host = new Host())
        {
            // Leaves stale downloads and a local version of 900 with apkVersion 0. The list flags
            // mark them as belonging to the current APK code version.
            Directory.CreateDirectory(host.Persistent("Old"));
            File.WriteAllText(host.Persistent("Old/Stale.assetbundle"), "old");
            File.WriteAllText(host.Persistent("version.assetbundle"), "apkVersion:0\nassetVersion:900\n");
            PlayerPrefs.SetInt("ApkCodeVersion", AppUpdateManager.intApkCodeVersion);
            PlayerPrefs.SetInt("AssetListUpdateSucFlag", 1);
            host.Launch();
            host.Assert(host.RunUntilLogged("MainApp started"), "launch");
            // Because the bundled APK is newer, every local file is deleted before comparing, so
            // even the 900 version is discarded and build 101 is downloaded.
            Assert.True(host.Logged("---Delect All Local File"));
            Assert.False(File.Exists(host.Persistent("Old/Stale.assetbundle")));
            Assert.True(File.Exists(host.Persistent("Data/GameData.assetbundle")));
            Assert.Equal("1.0.0 build:101", UpdateManager.Instance.GetCurrentVersion());
        }
    }

    [Fact]
    public void ApkCodeVersionRaiseForgetsListFlagsAndKeepsExtraFiles()
    {
        using (Host host = new Host())
        {
            // List flags stored before launch, as a lower APK code version would leave them. After
            // the raise, ApkCodeVersion becomes 1 and the list type gains the entry "1|2".
            PlayerPrefs.SetInt("AssetListUpdateSucFlag", 1);
            PlayerPrefs.SetString("AssetListType", "2");
            PlayerPrefs.SetString("AssetListExtraArr", "UIAtla/AtlasCommonB1.assetbundle:4e2c773611d98cc9095d57945d243ffa:71:2|Data/GameData.assetbundle:6f:14:2:1:7");
            host.Launch();
            host.Assert(host.RunUntilLogged("MainApp started"), "launch");
            Assert.Equal(1, PlayerPrefs.GetInt("ApkCodeVersion"));
            // The GameData entry is rebuilt from the new asset list rather than copied from the
            // extra array.
            Assert.Equal("Data/GameData.assetbundle:6f439de5507c112790cdb1a75fe03447:14:2:0:4", PlayerPrefs.GetString("Data/GameData.assetbundle__fileInfo__"));
            Assert.Equal("1|2", PlayerPrefs.GetString("AssetListType"));
            // The atlas entry kept from the extra array means it is not downloaded again, while
            // the other two bundles are.
            Assert.False(host.Server.Got("GET /Window/UIAtla/AtlasCommonB1"));
            Assert.True(host.Server.Got("GET /Window/UIAtla/AtlasMainMenuB"));
            Assert.True(host.Server.Got("GET /Window/Data/GameData"));
        }
    }
}

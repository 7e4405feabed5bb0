/*
 * Checks the helper routines that the update flow relies on, each against a Host that supplies
 * temporary persistent and streaming folders, a local HTTP server and a log. The tests cover
 * loading bundles, textures and text, LZMA round trips, DES and XOR, file creation and deletion,
 * version text and the pad check, detached effects, SDK start-up, the first-launch flag and bundle
 * unpacking. Every test disposes its Host, and tests that drive coroutines call host.Run or
 * PlayerLoop.RunFrame to advance frames. Assertions on callback results come only after those
 * frames have run.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using PluginSDK;
using Resource;
using UnityEngine;
using Xunit;

// Jobs 10 to 15: loading helpers, LZMA, DES and XOR, files, versions, effects, SDK start, unpacking.
public class HelperTests
{
    [Fact]
    public void LoadingHelpersReadLocalCopiesFilesAndHttp()
    {
        // The Android platform is passed in so that the helpers take the Android code paths.
        using (Host host = new Host(RuntimePlatform.Android))
        {
            ResourcePath.Init();
            UpdateManager manager = UpdateManager.Instance;
            // Puts the shipped UIUpdate bundle into the persistent folder, so LoadOrDownload can
            // find a local copy. The assert right after the call runs no frames, so the test
            // expects the callback to have run before LoadOrDownload returns.
            UpdateManager.CreateFile(host.Persistent("UIPrefabs/UIUpdate.assetbundle"), File.ReadAllBytes(host.Streaming("Window/UIPrefabs/UIUpdate.assetbundle")));
            Object prefab = null;
            manager.LoadOrDownload(new AssetBundleFileInfo("UIPrefabs/UIUpdate"), file => prefab = file.bundle.Load("UIUpdateView"));
            Assert.NotNull(prefab);

            bool missing = false;
            // The callback for a missing streaming file must never run. This is checked only at
            // the end, after the other loads have had frames to finish.
            manager.StartCoroutine(manager.Download(host.Streaming("nothing.assetbundle"), new AssetBundleFileInfo("nothing"), file => missing = true));
            Texture texture = null;
            manager.LoadStreamAssetTexture("updateloading.jpg", t => texture = t);
            string text = null;
            manager.StartCoroutine(manager.HttpGet(host.Server.Url + "Window/version.assetbundle", s => text = s));
            AssetBundleFileInfo data = new AssetBundleFileInfo("Data/GameData", true, true);
            bool fetched = false;
            // The trailing "?1" is part of the requested URL. The test expects the downloaded
            // bytes to be kept in data.bytes and also written to the persistent folder, and the
            // TextAsset to be available in data.obj.
            manager.StartCoroutine(manager.NetDownloadAssetbundle(host.Server.Url + "Window/Data/GameData.assetbundle?1", data, file => fetched = true, true, true, false));
            // Texture, text and data loads run side by side, and host.Run keeps running frames
            // until all three callbacks have fired.
            host.Assert(host.Run(() => texture != null && text != null && fetched), "loads");
            Assert.Equal("apkVersion:1\nassetVersion:101\n", text);
            Assert.Equal("game data 101\n", (data.obj as TextAsset).text);
            Assert.Equal(data.bytes, File.ReadAllBytes(host.Persistent("Data/GameData.assetbundle")));
            Assert.False(missing);
        }
    }

    [Fact]
    public void LzmaFilesAndBytesRoundTrip()
    {
        using (Host host = new Host())
        {
            // Each '가' is three bytes in UTF-8, so the input is 9000 bytes plus "end", 9003 in
            // all. Because it is so repetitive, the packed file must come in under 900 bytes.
            byte[] original = Encoding.UTF8.GetBytes(new string('가', 3000) + "end");
            File.WriteAllBytes(host.Persistent("plain"), original);
            UpdateManager.LZMACompressFile(host.Persistent("plain"), host.Persistent("packed.7z"));
            UpdateManager.LZMADecompressFile(host.Persistent("packed.7z"), host.Persistent("unpacked"));
            byte[] packed = File.ReadAllBytes(host.Persistent("packed.7z"));
            Assert.True(packed.Length < original.Length / 10);
            Assert.Equal(original, File.ReadAllBytes(host.Persistent("unpacked")));
            // The in-memory decompressor must read the same format that LZMACompressFile writes to
            // disk.
            Assert.Equal(original, UpdateManager.LZMADecompressBytes(packed));
        }
    }

    [Fact]
    public void DesAndXorHelpers()
    {
        using (Host host = new Host())
        {
            // The key must be eight lowercase letters, and Instance must return the same key on
            // every call.
            string key = DesEncrypt.Instance().DesKey;
            Assert.Matches("^[a-z]{8}$", key);
            Assert.Equal(key, DesEncrypt.Instance().DesKey);
            string secret = DesEncrypt.Encode("{\"CDN\":\"주소\"}", key);
            Assert.NotEqual("{\"CDN\":\"주소\"}", secret);
            Assert.Equal("{\"CDN\":\"주소\"}", DesEncrypt.Decode(secret, key));
            // With a null key, both Encode and Decode return their input unchanged.
            Assert.Equal("plain", DesEncrypt.Encode("plain", null));
            Assert.Equal("plain", DesEncrypt.Decode("plain", null));

            byte[] bytes = { 1, 2, 3 };
            // Without an MD5 key, EorBytes leaves the array as it was and logs a request for the
            // key.
            Assert.False(EorEncrypt.Instance().HasMd5Key());
            EorEncrypt.Instance().EorBytes(bytes);
            Assert.Equal(new byte[] { 1, 2, 3 }, bytes);
            Assert.True(host.Logged("please input MD5key!!!"));
        }
    }

    [Fact]
    public void CreateFileMakesFoldersAndDeleteAllFileRemovesThem()
    {
        using (Host host = new Host())
        {
            string file = host.Persistent("a/b/c.assetbundle");
            UpdateManager.CreateFile(file, new byte[] { 1 });
            // The second write replaces the first file's content rather than appending to it, so
            // only {2, 3} remains.
            UpdateManager.CreateFile(file, new byte[] { 2, 3 });
            Assert.Equal(new byte[] { 2, 3 }, File.ReadAllBytes(file));
            // A zero-length payload creates no file and logs an error. This lets the test check
            // that the folder delete below removes a whole tree.
            UpdateManager.CreateFile(host.Persistent("a/empty"), new byte[0]);
            Assert.False(File.Exists(host.Persistent("a/empty")));
            Assert.True(host.Logged("Error, bytes size is 0"));
            UpdateManager.DeleteAllFile(host.Persistent("a"));
            Assert.False(Directory.Exists(host.Persistent("a")));
            // Deleting a folder that no longer exists must not throw.
            UpdateManager.DeleteAllFile(host.Persistent("a"));
        }
    }

    [Fact]
    public void VersionTextAndPadCheck()
    {
        using (Host host = new Host())
        {
            // The object returned by GetServerVersion is changed in place, and GetCurrentVersion
            // reads it. GetSteamVersion must be a separate object.
            VersionInfo server = UpdateManager.Instance.GetServerVersion();
            server.apkVersion = 3;
            server.assetVersion = 123456;
            // The expected text matches apkVersion followed by the two digits of assetVersion /
            // 10000 and a build number of assetVersion % 10000. For example, 123456 gives 12, read
            // as 1 and 2, and a build number of 3456.
            Assert.Equal("3.1.2 build:3456", UpdateManager.Instance.GetCurrentVersion());
            Assert.NotSame(server, UpdateManager.Instance.GetSteamVersion());

            // Pad detection depends on both platform and dpi: only Android at 160 dpi counts as a
            // pad here, and iPhone does not, even at that dpi.
            Assert.False(UpdateManager.Instance.isPad());
            Application.platform = RuntimePlatform.Android;
            Assert.False(UpdateManager.Instance.isPad());
            Screen.dpi = 160f;
            Assert.True(UpdateManager.Instance.isPad());
            Application.platform = RuntimePlatform.IPhonePlayer;
            Assert.False(UpdateManager.Instance.isPad());
            Screen.dpi = 320f;
        }
    }

    /// <summary>
    /// Records the last speed rate forwarded to the detached object.
    /// </summary>
    class SpeedProbe : NcEffectBehaviour
    {
        public float rate;
        public override void OnUpdateEffectSpeed(float fSpeedRate, bool bRuntime) { rate = fSpeedRate; }
    }

    [Fact]
    public void DetachedEffectsFollowSpeedAndActivationAndDontActiveRemovesItself()
    {
        using (Host host = new Host())
        {
            GameObject effect = new GameObject("effect");
            GameObject detached = new GameObject("detached");
            SpeedProbe probe = detached.AddComponent<SpeedProbe>();
            NcDetachObject link = NcDetachObject.Create(effect, detached);
            NsEffectManager.AdjustSpeedRuntime(effect, 2f);
            Assert.Equal(2f, probe.rate);
            // Called directly with bRuntime false, the link forwards nothing, so the probe keeps 2
            // from the runtime call.
            link.OnUpdateEffectSpeed(3f, false);
            Assert.Equal(2f, probe.rate);
            // Turning the effect's tree off and on must also turn the detached object off and on.
            NsEffectManager.SetActiveRecursively(effect, false);
            Assert.False(detached.activeSelf);
            NsEffectManager.SetActiveRecursively(effect, true);
            Assert.True(detached.activeSelf);

            GameObject once = new GameObject("once");
            once.AddComponent<NcDontActive>();
            // The comparison uses Unity's overloaded ==, so a destroyed object compares equal to
            // null after the frame in which NcDontActive removes it.
            Assert.True(once != null);
            PlayerLoop.RunFrame();
            Assert.True(once == null);
        }
    }

    [Fact]
    public void SdkStartsWhenUsedAndIsStartedAgainAfterAFailure()
    {
        using (Host host = new Host())
        {
            // With isUseSDK off, SDkInit does nothing, so nothing is logged.
            ApplicationStart.SDkInit();
            Assert.False(host.Logged("[SDK] Init"));
            UpdateManager.isUseSDK = true;
            ApplicationStart.SDkInit();
            // A failure report must log the failure and start init again, so "[SDK] Init" appears
            // twice.
            NxSyvemexSDKInit.Instance.onInitFailed("timeout");
            Assert.True(host.Logged("---------SDK Init Failed, Re Init SDK------"));
            Assert.Equal(2, host.Count("[SDK] Init"));
            PlayerLoop.RunFrame();
            Assert.True(host.Logged("---------SDK Init Success------"));
            // After success has been reported, both callbacks are cleared, so a late report cannot
            // start or end init again.
            Assert.Null(NxSyvemexSDKInit.Instance.onInitSuccess);
            Assert.Null(NxSyvemexSDKInit.Instance.onInitFailed);
        }
    }

    [Fact]
    public void FirstEnterGameIsMarkedInPlayerPrefs()
    {
        using (Host host = new Host())
        {
            // The first launch sets the flag and stores 1 under the PlayerPrefs key. Restart keeps
            // PlayerPrefs, so the next launch sees the key and clears the flag.
            host.Launch();
            Assert.True(UpdateManager.isFirstEnterGame);
            Assert.Equal(1, PlayerPrefs.GetInt("FirstEnterGameKey"));
            host.Restart();
            host.Launch();
            Assert.False(UpdateManager.isFirstEnterGame);
        }
    }

    /// <summary>
    /// The subclass exposes the protected UncompressBundle coroutine and m_updateStateMVo, and
    /// marks when the coroutine ends.
    /// </summary>
    class Unpacker : UpdateManager
    {
        public bool finished;
        public UpdateStateMVo State { get { return m_updateStateMVo; } }
        public IEnumerator Run()
        {
            yield return StartCoroutine(UncompressBundle());
            finished = true;
        }
    }

    [Fact]
    public void UncompressBundleCopiesTheListedBundlesOnTheFirstRun()
    {
        using (Host host = new Host())
        {
            // Two bundles are packed in one merged file, as moveABList records it.
            string data = Directory.CreateDirectory(Path.Combine(host.Dir, "data", "Resources")).Parent.FullName;
            // Copies the project's Resources files into a new data folder, which is then used as
            // Application.dataPath so that moveABList.txt below is read from there.
            foreach (string file in Directory.GetFiles(Path.Combine(Host.Root, "src/Resources"))) File.Copy(file, Path.Combine(data, "Resources", Path.GetFileName(file)));
            byte[] font = File.ReadAllBytes(host.Streaming("Window/Font/FontSimhei.assetbundle"));
            byte[] atlas = File.ReadAllBytes(host.Streaming("Window/UIAtla/AtlasCommonB1.assetbundle"));
            // The merged file is two filler bytes, then the font bundle, then the atlas bundle.
            File.WriteAllBytes(host.Streaming("Window/merged.bin"), new byte[] { 1, 2 }.Concat(font).Concat(atlas).ToArray());
            // Each line gives a start and end offset into merged.bin. With a 1000-byte font and a
            // 500-byte atlas, for example, the lines read 2;1002 and 1002;1502.
            File.WriteAllText(Path.Combine(data, "Resources", "moveABList.txt"), string.Format("1;Font/FontSimhei.assetbundle;merged.bin;2;{0}\n1;UIAtla/AtlasCommonB1.assetbundle;merged.bin;{0};{1}\n", 2 + font.Length, 2 + font.Length + atlas.Length));
            Application.dataPath = data;
            ResourcePath.Init();
            // Whether this stale file survives shows whether unpacking cleared the persistent
            // folder.
            File.WriteAllText(host.Persistent("stale.assetbundle"), "old");
            Unpacker unpacker = new GameObject("unpacker").AddComponent<Unpacker>();
            unpacker.StartCoroutine(unpacker.Run());
            // While isFirstEnterGame is false, the coroutine finishes without unpacking or
            // deleting anything.
            host.Assert(host.Run(() => unpacker.finished), "not first run");
            Assert.True(File.Exists(host.Persistent("stale.assetbundle")));

            UpdateManager.isFirstEnterGame = true;
            unpacker.finished = false;
            unpacker.StartCoroutine(unpacker.Run());
            host.Assert(host.Run(() => unpacker.finished), "unpack");
            Assert.False(File.Exists(host.Persistent("stale.assetbundle")));
            int total = 0;
            // Each bundle_config.txt line is name:size. Every listed bundle must match its
            // streaming copy, and the sizes must add up to both the total and the current unpack
            // counters.
            foreach (string line in File.ReadAllLines(Path.Combine(Host.Root, "src/Resources/bundle_config.txt")))
            {
                string name = line.Split(':')[0];
                Assert.Equal(File.ReadAllBytes(host.Streaming("Window/" + name)), File.ReadAllBytes(host.Persistent(name)));
                total += int.Parse(line.Split(':')[1]);
            }
            Assert.Equal(UpdateState.Uncompress, unpacker.State.m_updateState);
            Assert.Equal(total, unpacker.State.m_totalUncompressSize);
            Assert.Equal(total, unpacker.State.m_currentUncompressSize);
        }
    }
}

/*
 * Tests how ResourcePath builds bundle, streaming and server paths for each platform, how a
 * hash_key.txt in Resources changes bundle names, and how a move list renames files and reads a
 * bundle from inside a larger file. Resource copies the shipped Resources into a test folder with
 * one extra file and points dataPath there, so ResourcePath.Init or a Launch then reads that file.
 * Expected names are built with the local Md5 helper.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Resource;
using UnityEngine;
using Xunit;

// Job 9: bundle paths per platform, names hashed with hash_key, moved and merged files.
public class ResourcePathTests
{
    static string Md5(string text)
    {
        // Each byte is written with "x" and no zero padding, so 0x0A gives "a", not "0a"; expected
        // names are built in exactly this form.
        return string.Concat(MD5.HashData(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x")));
    }

    // A data folder whose Resources hold the shipped files and the given extra one.
    static void Resource(Host host, string name, string text)
    {
        string resources = Path.Combine(host.Dir, "data", "Resources");
        Directory.CreateDirectory(resources);
        foreach (string file in Directory.GetFiles(Path.Combine(Host.Root, "src", "Resources")))
        {
            // Overwrites, because after a Restart the same data folder is filled again.
            File.Copy(file, Path.Combine(resources, Path.GetFileName(file)), true);
        }
        File.WriteAllText(Path.Combine(resources, name), text);
        // Must run before ResourcePath.Init or Launch, which read the Resources folder under
        // dataPath.
        Application.dataPath = Path.Combine(host.Dir, "data");
    }

    [Fact]
    public void PathsFollowThePlatform()
    {
        using (Host host = new Host(RuntimePlatform.Android))
        {
            string streaming = Application.streamingAssetsPath;
            UpdateManager.networkType = NetworkType.WAN;
            UpdateManager.versionType = VersionType.Stable;
            ResourcePath.Init();
            Assert.Equal(streaming + "/Android/UIAtla/A.assetbundle", ResourcePath.GetStreamPath("UIAtla/A"));
            // Before a persistent copy exists, the assets path on Android is the streaming path
            // without a scheme.
            Assert.Equal(streaming + "/Android/UIAtla/A.assetbundle", ResourcePath.GetAssetsPath("UIAtla/A"));
            Assert.Equal("http://203.0.113.10:8060/Android/", ResourcePath.serverPath);
            Assert.Equal(streaming, ChannelConfig.streamingPath);
            UpdateManager.CreateFile(host.Persistent("UIAtla/A.assetbundle"), new byte[] { 1 });
            Assert.Equal("file://" + host.Persistent("UIAtla/A.assetbundle"), ResourcePath.GetAssetsPath("UIAtla/A"));
            Assert.Equal(host.Persistent("UIAtla/A.assetbundle"), ResourcePath.GetDecompressPath("UIAtla/A"));

            Application.platform = RuntimePlatform.IPhonePlayer;
            UpdateManager.networkType = NetworkType.LAN;
            UpdateManager.versionType = VersionType.DebugLAN2LAN;
            ResourcePath.Init();
            Assert.Equal("file://" + streaming + "/IOS/UIAtla/A.assetbundle", ResourcePath.GetStreamPath("UIAtla/A"));
            Assert.Equal("http://192.168.30.208/IOS/", ResourcePath.serverPath);
            Assert.Equal("file://" + streaming, ChannelConfig.streamingPath);

            Application.platform = RuntimePlatform.OSXPlayer;
            ResourcePath.Init();
            Assert.Equal("file:///" + streaming + "/Window/UIAtla/A.assetbundle", ResourcePath.GetAssetsPath("UIAtla/A"));
            Assert.Equal("", ResourcePath.serverPath);
            Assert.Equal("file:///" + streaming, ChannelConfig.streamingPath);
        }
    }

    [Fact]
    public void HashKeyHashesTheBundledNames()
    {
        using (Host host = new Host())
        {
            Resource(host, "hash_key.txt", "hash:abc\nfull:null\nupdate:null\n");
            host.Launch();
            PlayerLoop.RunFrame();
            string streaming = "file:///" + Application.streamingAssetsPath + "/Window/";
            // With hash:abc, only the file name is hashed, as md5 of "abc_" plus the name, and the
            // folder UIPrefabs is kept.
            Assert.Equal(streaming + "UIPrefabs/" + Md5("abc_UIUpdate") + ".assetbundle", ResourcePath.GetStreamPath("UIPrefabs/UIUpdate"));
            Assert.Equal(streaming + "UIPrefabs/" + Md5("abc_UIUpdate") + ".assetbundle", ResourcePath.GetAssetsPath("UIPrefabs/UIUpdate"));
            // The shipped init file is not renamed, so looking it up by its hashed name fails and
            // the failure is logged.
            host.Assert(host.RunUntilLogged("Load Init Url File Failed"), "hashed init file");
            Assert.True(host.Logged("==GetHashFileName:initurl," + Md5("abc_initurl") + "==="));

            // Restart keeps the folders and PlayerPrefs, and Resource then rewrites hash_key.txt
            // for the second case.
            host.Restart();
            Resource(host, "hash_key.txt", "hash:null\nfull:xyz\nupdate:null\n");
            host.Launch();
            PlayerLoop.RunFrame();
            // With full:xyz, the hash key stays empty; bundles are looked up in a folder named
            // xyz, and the whole path is hashed with "xyz_".
            Assert.Equal("", ResourcePath.hashFileKey);
            Assert.Equal("file:///" + Application.streamingAssetsPath + "/xyz/" + Md5("xyz_UIPrefabs/UIUpdate") + ".assetbundle",
                ResourcePath.GetStreamPath("UIPrefabs/UIUpdate"));
            Assert.Equal(Md5("xyz_initurl"), ResourcePath.GetHashFileName("initurl"));
        }
    }

    [Fact]
    public void MoveListRenamesFilesAndReadsMergedBundles()
    {
        using (Host host = new Host())
        {
            byte[] view = File.ReadAllBytes(host.Streaming("Window/UIPrefabs/UIUpdate.assetbundle"));
            // The bundle sits with five bytes before and five after it. For a 100-byte bundle,
            // merged is 110 bytes and the move list gives the range 5 to 105.
            byte[] merged = new byte[view.Length + 10];
            view.CopyTo(merged, 5);
            File.WriteAllBytes(host.Streaming("Window/merged.bin"), merged);
            Resource(host, "moveABList.txt", "0;initurl;moved/initurl;0;0\n1;UIPrefabs/UIUpdate.assetbundle;merged.bin;5;" + (view.Length + 5) + "\n");
            ResourcePath.Init();
            Assert.True(ResourcePath.hasMoveStreamFile);
            Assert.Equal("moved/initurl", ResourcePath.GetHashFileName("initurl"));
            // A name that is not in the move list comes back unchanged.
            Assert.Equal("updateloading", ResourcePath.GetHashFileName("updateloading"));

            Object prefab = null;
            // Loading the panel prefab from this bundle shows that the bytes were read from inside
            // merged.bin.
            UpdateManager.Instance.LoadOrDownload(new AssetBundleFileInfo("UIPrefabs/UIUpdate"), file => prefab = file.bundle.Load("UINetErrorPanel2"));
            host.Assert(host.Run(() => prefab != null), "merged bundle");
        }
    }
}

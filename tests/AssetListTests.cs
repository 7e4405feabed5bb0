/*
 * Tests how AssetListManager chooses files to download from a local and a server asset list, when
 * it counts an update as complete, and how it works out the list types. Each test runs inside a
 * fresh Host, builds its lists with Files, and reads the choice back through GetDownloadList.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Resource;
using UnityEngine;
using Xunit;

// Job 8: which files AssetListManager downloads, when the update is complete, and the list types.
public class AssetListTests
{
    // Asset list lines: name:md5:size:type:updateFlag.
    static Dictionary<string, UpdateFileInfo> Files(params string[] lines)
    {
        Dictionary<string, UpdateFileInfo> files = new Dictionary<string, UpdateFileInfo>();
        foreach (string line in lines)
        {
            string[] f = line.Split(':');
            // The fields go to UpdateFileInfo in line order, with the current dictionary count as
            // the last argument. For example, "a:1:1:1:0" as the first line gives name a, md5 "1",
            // size 1, type 1, flag 0 and count 0. A repeated name replaces the earlier entry but
            // gets the count at that moment.
            files[f[0]] = new UpdateFileInfo(f[0], f[1], int.Parse(f[2]), int.Parse(f[3]), int.Parse(f[4]), files.Count);
        }
        return files;
    }

    static List<string> DownloadList(out int size)
    {
        // Only the names are kept, in the order GetDownloadList returns them. The total size comes
        // back through size.
        return AssetListManager.Instance.GetDownloadList(out size).Select(f => f.name).ToList();
    }

    [Fact]
    public void WithoutListTypesEveryChangedOrNewFileIsDownloaded()
    {
        using (Host host = new Host())
        {
            // The second dictionary is the one whose files are downloaded: size 71 is 21 for
            // changed plus 50 for new, both sizes taken from it.
            AssetListManager.Instance.SetFilesDic(
                Files("same:1:10:1:0", "changed:1:20:2:0", "fetched:1:30:2:0", "packed:1:40:1:0"),
                Files("same:1:10:1:0", "changed:2:21:2:0", "fetched:2:31:2:0", "packed:2:41:1:0", "new:1:50:3:0"));
            // A stored "__md5__" that already equals the server md5 (2) keeps fetched out of the
            // list even though its local md5 differs.
            PlayerPrefs.SetString("fetched__md5__", "2");
            // A "__restype__" entry of 1 keeps packed out of the list although its md5 changed.
            PlayerPrefs.SetInt("packed__restype__", 1);
            int size;
            Assert.Equal(new[] { "changed", "new" }, DownloadList(out size));
            Assert.Equal(71, size);
        }
    }

    [Fact]
    public void FirstPackageTakesOnlyTheListedTypes()
    {
        using (Host host = new Host())
        {
            // With list type "1", only type-1 entries are taken, so b and h (type 2) drop out.
            // Flagged stays because its local update flag is 1, although its md5 is unchanged.
            // Moved stays although its new type is 3. Size 4 is one byte for each of the four
            // files, and the expected names are in alphabetical order, not in the server list's
            // order.
            PlayerPrefs.SetString("AssetListType", "1");
            AssetListManager.Instance.SetFilesDic(
                Files("a:1:1:1:0", "b:1:1:2:0", "flagged:1:1:1:1", "same:1:1:1:0", "moved:1:1:1:0"),
                Files("a:2:1:1:0", "b:2:1:2:0", "flagged:1:1:1:0", "same:1:1:1:0", "moved:2:1:3:0", "g:1:1:1:0", "h:1:1:2:0"));
            int size;
            Assert.Equal(new[] { "a", "flagged", "g", "moved" }, DownloadList(out size));
            Assert.Equal(4, size);
        }
    }

    [Fact]
    public void UpdateIsCompleteWhenEveryListedFileIsWrittenWithItsMd5()
    {
        using (Host host = new Host())
        {
            ResourcePath.Init();
            AssetListManager.Instance.SetFilesDic(Files(), Files("X/b.assetbundle:9:1:1:0"));
            int size;
            Assert.Equal(new[] { "X/b.assetbundle" }, DownloadList(out size));
            // Completion needs both steps below: a file written under the persistent path alone
            // still leaves the update incomplete.
            Assert.False(AssetListManager.Instance.CheckAllUpdateComplete());
            UpdateManager.CreateFile(host.Persistent("X/b.assetbundle"), new byte[] { 1 });
            Assert.False(AssetListManager.Instance.CheckAllUpdateComplete());
            // Once the load callback reports the bundle, the update is complete and its
            // "__fileInfo__" pref holds the server line with a further ":0" field.
            AssetListManager.AssetLoadedCallBack(new AssetBundleFileInfo("X/b"));
            Assert.True(AssetListManager.Instance.CheckAllUpdateComplete());
            Assert.Equal("X/b.assetbundle:9:1:1:0:0", PlayerPrefs.GetString("X/b.assetbundle__fileInfo__"));

            Assert.False(AssetListManager.isAssetListUpdateSuc);
            // The success flag is only set by SetAssetListLoadDone and is cleared again by
            // ClearAssetListPlayerPrefs.
            AssetListManager.SetAssetListLoadDone();
            Assert.True(AssetListManager.isAssetListUpdateSuc);
            AssetListManager.ClearAssetListPlayerPrefs();
            Assert.False(AssetListManager.isAssetListUpdateSuc);
        }
    }

    [Fact]
    public void ListTypesAreTheTypesWhoseBundlesShip()
    {
        using (Host host = new Host())
        {
            ResourcePath.Init();
            Directory.CreateDirectory(host.Streaming("Window/Code"));
            // Writes a code bundle into the streaming folder, next to the shipped UIUpdate and
            // font bundles. The local list also names a type-3 bundle that has no file.
            File.WriteAllText(host.Streaming("Window/Code/Assembly-CSharp.assetbundle"), "code");
            Dictionary<string, UpdateFileInfo> local = Files("Missing/x.assetbundle:1:1:3:0", "UIPrefabs/UIUpdate.assetbundle:1:1:1:0",
                "Code/Assembly-CSharp.assetbundle:1:1:4:0", "Font/FontSimhei.assetbundle:1:1:1:0");
            // The list types are worked out by a coroutine, so frames are run until the
            // AssetListType pref appears. Only type 1 is expected, even with the type-4 code
            // bundle written above.
            AssetListManager.Instance.StartCoroutine(AssetListManager.Instance.StartSetAssetListType(local));
            host.Assert(host.Run(() => PlayerPrefs.HasKey("AssetListType")), "types");
            Assert.Equal("1", PlayerPrefs.GetString("AssetListType"));
            Assert.Equal(new[] { 1 }, AssetListManager.AssetListUpdateType);
        }
    }
}

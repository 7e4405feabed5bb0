/*
 * Tests how the updater reacts when the version file, a download, the init request or the
 * installed version is wrong, and when the init data asks before using the network. In each case
 * the test starts the client against the loopback server, waits for the error panel with the
 * expected message, and clicks a button to retry, continue, close or quit. The last test calls
 * PluginErrorUpload directly and checks that only an enabled, non-editor report is posted, and in
 * what form.
 */
using System.IO;
using LitJson;
using Resource;
using UnityEngine;
using Xunit;

// Job 4: each failure shows NetErrorView with its text; retry reruns, exit closes (quits on mobile);
// failed updates are reported by PluginErrorUpload when the init data enables it.
public class FailureTests
{
    static Host Start(Host host)
    {
        // Sends error reports to the test server, so the upload shows up in Server.Requests and
        // can be checked with Got.
        PluginErrorUpload.Instance.ClientErrorUploadURLTEST = host.Server.Url + "api/log_error.php";
        host.Launch();
        return host;
    }

    [Fact]
    public void UnreadableServerVersionIsReportedAndRetryRerunsTheUpdate()
    {
        using (Host host = new Host())
        {
            byte[] version = host.Server.Files["/Window/version.assetbundle"];
            // Without the version file the server answers 404, which gives the version error. The
            // bytes are kept so the file can be put back before the retry.
            host.Server.Files.Remove("/Window/version.assetbundle");
            GameObject dialog = Start(host).Dialog("서버 버전정보 오류, 고객센터로 연락하세요.");
            host.Assert(host.Run(() => host.Server.Got("POST /api/log_error.php method=client_error")), "error upload");
            // The report names the CDN folder that failed and the platform set by Restart
            // (WindowsPlayer).
            Assert.True(host.Server.Got("strLog=Plugin Update Failed CDN:" + host.Server.Url + "Window/&strTrace=====Plugin Update Failed===="));
            Assert.True(host.Server.Got("&sys=WindowsPlayer&"));

            host.Server.Files["/Window/version.assetbundle"] = version;
            // Here btnCancel is the retry button, and the restored version file lets the rerun
            // reach MainApp.
            host.Click(dialog, "btnCancel");
            host.Assert(host.RunUntilLogged("MainApp started"), "retry");
            Assert.False(dialog.activeSelf);
            Assert.True(host.Logged("---Net Select ReStart Update---"));
        }
    }

    [Fact]
    public void FailedDownloadIsReportedAndExitClosesTheDialog()
    {
        using (Host host = new Host())
        {
            host.Server.Files.Remove("/Window/Data/GameData.assetbundle");
            GameObject dialog = Start(host).Dialog("리소스 다운실패, 네트워크를 확인해주세요.");
            host.Assert(host.Run(() => host.Server.Got("POST /api/log_error.php")), "error upload");
            Assert.False(AssetListManager.isAssetListUpdateSuc);
            // After the failed download no version file is written to the persistent folder and
            // the asset list is not marked done.
            Assert.False(File.Exists(host.Persistent("version.assetbundle")));

            host.Click(dialog, "btnOk");
            // The result is ignored here; the next line asserts it, after waiting at most one
            // second for the destroy to take effect.
            host.Run(() => dialog == null, 1);
            Assert.True(dialog == null);
            // RunFrame still returns true, so closing the dialog did not quit on WindowsPlayer,
            // and MainApp never started.
            Assert.True(PlayerLoop.RunFrame());
            Assert.False(host.Logged("MainApp started"));
        }
    }

    [Fact]
    public void NewerServerApkAsksForANewInstallAndConfirmQuitsOnMobile()
    {
        using (Host host = new Host())
        {
            // A version file whose apkVersion is 2 leads to the new-install dialog before any
            // asset list is requested.
            host.Server.Set("/Window/version.assetbundle", "apkVersion:2\nassetVersion:101\n");
            GameObject dialog = Start(host).Dialog("客户端版本太低，请联系客服重新下载安装包");
            Assert.Equal("확인", dialog.transform.Find("btnCancel/Label").GetComponent<UILabel>().text);
            Assert.False(host.Server.Got("GET /Window/assetList"));
            // The platform is switched only now, so the same click quits: RunFrame returns false
            // once Application.Quit has been called.
            Application.platform = RuntimePlatform.Android;
            host.Click(dialog, "btnCancel");
            Assert.False(PlayerLoop.RunFrame());
        }
    }

    [Fact]
    public void FailedInitRequestShowsErrorAndRetryPostsAgain()
    {
        using (Host host = new Host())
        {
            string init = host.Server.Init;
            // A null Init makes the server answer 404 to every non-log POST. It is restored before
            // the click so the re-post succeeds.
            host.Server.Init = null;
            GameObject dialog = Start(host).Dialog("서버 데이터 요청 실패");
            host.Server.Init = init;
            host.Click(dialog, "btnCancel");
            host.Assert(host.RunUntilLogged("MainApp started"), "retry");
            Assert.True(host.Logged("---Net Select Re Http Post---" + host.Server.Url + "platform/init"));
        }
    }

    [Fact]
    public void ReadFileTipAsksBeforeUsingTheNetwork()
    {
        using (Host host = new Host())
        {
            // Inserts the ReadFileTip keys into the init JSON just before the LoadingBar key. No
            // GET may reach the server until the dialog's button is clicked.
            host.Server.Init = host.Server.Init.Replace("\"LoadingBar\"", "\"ReadFileTip\": \"0\", \"ReadFileContent\": \"데이터를 사용합니다\", \"LoadingBar\"");
            GameObject dialog = Start(host).Dialog("데이터를 사용합니다");
            Assert.True(host.Logged("[SDK] RecordPoint {\"type\":\"ShowUseNetAlert\""));
            Assert.Equal("계속", dialog.transform.Find("btnCancel/Label").GetComponent<UILabel>().text);
            Assert.False(host.Server.Got("GET "));
            host.Click(dialog, "btnCancel");
            host.Assert(host.RunUntilLogged("MainApp started"), "continue");
        }
    }

    [Fact]
    public void ErrorsAreUploadedOnlyWhenTheInitDataEnablesIt()
    {
        using (Host host = new Host())
        {
            PluginErrorUpload upload = PluginErrorUpload.Instance;
            upload.ClientErrorUploadURL = host.Server.Url + "mobile/log_error.php";
            // The first three calls must not post: there is no init data yet, then the init data
            // disables uploads, then the platform is the editor. Only the Android call with
            // uploads enabled is sent.
            upload.UploadError("no data", "");
            UpdateManager.jsonData = JsonMapper.ToObject("{\"data\":{\"PluginErrorUpload\":\"false\"}}");
            upload.UploadError("disabled", "");
            UpdateManager.jsonData = JsonMapper.ToObject("{\"data\":{\"PluginErrorUpload\":\"true\"}}");
            Application.platform = RuntimePlatform.WindowsEditor;
            upload.UploadError("editor", "");
            Application.platform = RuntimePlatform.Android;
            upload.UploadError("enabled", "trace");
            host.Assert(host.Run(() => host.Server.Requests.Count > 0), "upload");
            // Runs frames for a further 0.3 seconds so that a late second request would be caught
            // by Assert.Single.
            host.Run(() => false, 0.3);
            Assert.Single(host.Server.Requests);
            Assert.True(host.Server.Got("POST /mobile/log_error.php method=client_error&time="));
            Assert.True(host.Server.Got("&platform=&serverNum=0&version=0.0.0 build:0&sys=Android&strLog=enabled&strTrace=trace&typeLog=Error"));
        }
    }
}

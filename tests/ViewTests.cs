/*
 * Opens the loading view and the network error dialog from the shipped prefabs and drives them by
 * changing an UpdateStateMVo and running frames. The tests check the tip and progress labels, the
 * bar width, the record points sent through the SDK log, the LoadingBar init flag, and the reuse
 * of one dialog panel with its callbacks.
 */
using System.Collections.Generic;
using LitJson;
using Resource;
using UnityEngine;
using Xunit;

// Jobs 6 and 7: the loading view and the retry/exit dialog, from the shipped prefabs.
public class ViewTests
{
    /// <summary>
    /// Builds the view from state and runs frames until its load callback fires. Init is
    /// asynchronous, so _instance is only read after the load.
    /// </summary>
    static UpdateProcessView OpenView(Host host, UpdateStateMVo state, System.Action closed = null)
    {
        ResourcePath.Init();
        bool loaded = false;
        UpdateProcessView.Init(state, () => loaded = true, closed);
        host.Assert(host.Run(() => loaded), "view loads");
        return UpdateProcessView._instance;
    }

    /// <summary>
    /// Looks up a child by path and returns its component. A wrong path throws because Find returns
    /// null.
    /// </summary>
    static T Part<T>(Component view, string path) where T : Component
    {
        return view.transform.Find(path).GetComponent<T>();
    }

    [Fact]
    public void ViewShowsTextAndBarPerState()
    {
        using (Host host = new Host())
        {
            UpdateStateMVo state = new UpdateStateMVo();
            bool closed = false;
            UpdateProcessView view = OpenView(host, state, () => closed = true);
            UILabel tips = Part<UILabel>(view, "Container/Label");
            UILabel progress = Part<UILabel>(view, "Container/Label2");
            UISprite bar = Part<UISprite>(view, "Loading_back/Loading_jindu");
            // The font, atlas and background texture must all load from their bundles.
            Assert.NotNull(tips.trueTypeFont);
            Assert.NotNull(bar.atlas);
            Assert.NotNull(Part<UITexture>(view, "Bg").mainTexture);

            // 1 of 4 bytes gives 25%. The bar width of 200 matches a quarter of the back sprite's
            // width at this point.
            state.m_updateState = UpdateState.Uncompress;
            state.m_totalUncompressSize = 4;
            state.m_currentUncompressSize = 1;
            PlayerLoop.RunFrame();
            Assert.StartsWith("리소스 압축해제 중25%", tips.text);
            Assert.Equal(200, bar.width);

            state.m_updateState = UpdateState.Updating;
            state.m_totalUpdateCount = 2;
            state.m_currentUpdateCount = 1;
            state.m_totalUpdateSize = 7000000;
            // The expected sizes match half of each byte count in units of 1048576 bytes:
            // 1,500,000 / 1,048,576 ≈ 1.43 and 3,500,000 / 1,048,576 ≈ 3.34.
            state.m_currentUpdateSize = 3000000;
            state.m_currentBytesDownloaded = 500000;
            state.m_currentDownloadPercentages = 0.5f;
            Part<UISprite>(view, "Loading_back").width = 1000;
            PlayerLoop.RunFrame();
            Assert.Equal("총 (1.43M/3.34M)(1/2)", tips.text);
            Assert.Equal("리소스 다운 중(50%)", progress.text);
            // The back sprite is now 1000 wide, and 1000 × 0.5 download progress gives 500.
            Assert.Equal(500, bar.width);

            state.m_updateState = UpdateState.UpdateEnd;
            PlayerLoop.RunFrame();
            Assert.StartsWith("설정 로드 중(데이터 소모 없음)", tips.text);
            // UpdateEnd shows the config text and empties the bar.
            Assert.Equal(0, bar.width);
            state.m_updateState = UpdateState.LoadDll4;
            PlayerLoop.RunFrame();
            Assert.StartsWith("필요한 구성요소 추가", tips.text);

            // End hides the view and invokes the closed callback passed to Init.
            state.m_updateState = UpdateState.End;
            PlayerLoop.RunFrame();
            Assert.False(view.gameObject.activeSelf);
            Assert.True(closed);
        }
    }

    [Fact]
    public void RecordPointsAreSentOnceAndLoadingBarDataHidesTheBar()
    {
        using (Host host = new Host())
        {
            // Record points are only logged when isUseSDK is on.
            UpdateManager.isUseSDK = true;
            UpdateStateMVo state = new UpdateStateMVo();
            UpdateProcessView view = OpenView(host, state);
            Application.platform = RuntimePlatform.IPhonePlayer;
            state.m_updateState = UpdateState.Start;
            PlayerLoop.RunFrame();
            // Two frames in the Start state must still send CheckResources only once.
            PlayerLoop.RunFrame();
            Assert.Equal(1, host.Count("\"type\":\"CheckResources\""));

            state.m_updateState = UpdateState.Updating;
            state.m_totalUpdateCount = 1;
            state.m_totalUpdateSize = 100;
            // Of the sizes 37, 40 and 40 out of 100, only one UpdateResources record is sent,
            // carrying the value 40.
            foreach (int done in new[] { 37, 40, 40 })
            {
                state.m_currentUpdateSize = done;
                PlayerLoop.RunFrame();
            }
            Assert.Equal(1, host.Count("\"type\":\"UpdateResources\",\"value\":40,"));
            Assert.Equal(1, host.Count("\"type\":\"UpdateResources\""));
            view.CloseView();
            // Closing twice sends the final value-100 record only once.
            view.CloseView();
            Assert.Equal(1, host.Count("\"type\":\"UpdateResources\",\"value\":100,"));

            view.OpenView();
            UILabel tips = Part<UILabel>(view, "Container/Label");
            UISprite bar = Part<UISprite>(view, "Loading_back/Loading_jindu");
            state.m_updateState = UpdateState.Connecting;
            // A LoadingBar value of "0" makes the bar transparent and empties the tips. Data
            // without the key restores full alpha and the Connecting text.
            view.GotInitJsonData(JsonMapper.ToObject("{\"data\":{\"LoadingBar\":\"0\"}}"));
            PlayerLoop.RunFrame();
            Assert.Equal(0f, bar.color.a);
            Assert.Equal("", tips.text);
            view.GotInitJsonData(JsonMapper.ToObject("{\"data\":{}}"));
            PlayerLoop.RunFrame();
            Assert.Equal(1f, bar.color.a);
            Assert.Equal(0.58f, Part<UISprite>(view, "Under").color.a);
            Assert.StartsWith("리소스 업데이트 체크 중", tips.text);
        }
    }

    [Fact]
    public void DialogShowsCallsBackRecordsAndIsReused()
    {
        using (Host host = new Host())
        {
            ResourcePath.Init();
            GameObject root = new GameObject("UI Root");
            // Layer 5 on the root is copied to the dialog panel.
            root.layer = 5;
            List<bool> answers = new List<bool>();
            NetErrorView.Instance.ShowNetErrorView("first", answers.Add);
            // A second call reuses the one panel under the root and replaces the message.
            NetErrorView.Instance.ShowNetErrorView("연결 실패", answers.Add);
            GameObject panel = host.Dialog("연결 실패");
            Assert.Equal(1, root.transform.childCount);
            Assert.Equal(5, panel.layer);
            Assert.Equal("다시 연결", Part<UILabel>(panel.transform, "btnCancel/Label").text);
            Assert.Equal("게임 종료", Part<UILabel>(panel.transform, "btnOk/Label").text);
            Assert.Equal("role_button_normal", Part<UIButton>(panel.transform, "btnOk").pressedSprite);
            Assert.NotNull(Part<UISprite>(panel.transform, "Texture").atlas);
            Assert.NotNull(Part<UILabel>(panel.transform, "Msg").trueTypeFont);

            // The cancel button reports true, hides the panel and logs a record point.
            host.Click(panel, "btnCancel");
            Assert.Equal(new[] { true }, answers);
            Assert.False(panel.activeSelf);
            Assert.True(host.Logged("[SDK] RecordPoint {\"type\":\"NetErrorClick:true\""));

            // An empty message falls back to the default text, and the two strings become the
            // button labels.
            NetErrorView.Instance.ShowNetErrorView("", answers.Add, "계속", "닫기");
            Assert.True(panel.activeSelf);
            Assert.Equal("서버 연결 실패, 네트워크를 확인해주세요!", Part<UILabel>(panel.transform, "Msg").text);
            Assert.Equal("계속", Part<UILabel>(panel.transform, "btnCancel/Label").text);
            host.Click(panel, "btnOk");
            Assert.Equal(new[] { true, false }, answers);
            Assert.True(host.Logged("[SDK] RecordPoint {\"type\":\"NetErrorClick:false\""));

            // Destroy removes the panel, and the next call builds a new one.
            NetErrorView.Instance.Destroy();
            Assert.True(panel == null);
            NetErrorView.Instance.ShowNetErrorView("다시 실패", answers.Add);
            Assert.True(host.Dialog("다시 실패").activeSelf);
        }
    }
}

/*
 * Shows a loading screen with status text and a progress bar while an update runs, and runs a
 * caller's callback once the screen's own assets have loaded. Init builds a UI root and camera,
 * then loads a prefab bundle and attaches this component to the new instance. Awake then starts
 * three asset loads: a background texture, a font and an atlas. Each completion bumps a shared
 * static counter, and the start callback fires on the third. From then on, Update reads the shared
 * update-state object every frame and rewrites labels and bar width. The End state closes the view
 * and fires the optional close callback once. Along the way, milestone events go to the SDK.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PluginSDK;
using UnityEngine;
using LitJson;

namespace Resource
{
    public class UpdateProcessView : MonoBehaviour
    {
        /// <summary>
        /// Invoked once by CheckCompletedAndCall after all three Awake loads finish, then cleared
        /// so it cannot fire again.
        /// </summary>
        private static Action _call; 
        /// <summary>
        /// Invoked at most once by CloseView, then nulled.
        /// </summary>
        private static Action _closeCallack;
        /// <summary>
        /// Static copy of the state object handed to Init, exposed through GetUpdateState so other
        /// code can read it without holding the view.
        /// </summary>
        private static UpdateStateMVo _updateStateMVo;
        /// <summary>
        /// Set in Awake, so it refers to the most recently awakened view.
        /// </summary>
        public static UpdateProcessView _instance;
        private Vector3 underInitPos;
        private Vector3 objBarInitPos;
        /// <summary>
        /// Full-bar width in pixels; Update reloads it from the background sprite every frame, so
        /// the fill always scales to the current background.
        /// </summary>
        private int m_intBarW;

        /// <summary>
        /// Divisor used to turn sizes into the "M" figures: 1024*1024*2 = 2,097,152, so a size of
        /// 4,194,304 prints as "2.00".
        /// </summary>
        private float m_fltRate = 1024*1024*2;
        /// <summary>
        /// Event keys passed to SetRecordPoint; that method compares its type argument against
        /// these exact strings to pick a branch.
        /// </summary>
        private string m_strCheckResources = "CheckResources";
        private string m_strUpdateResources = "UpdateResources";
        /// <summary>
        /// Cleared after the first check-resources event is sent, so that event is recorded only
        /// once per view.
        /// </summary>
        private bool m_isCheckResources = true;
        /// <summary>
        /// Cleared by GotInitJsonData when the bar is hidden; it only blanks the iPhone text
        /// branches, and the LoadDll-style states show text regardless.
        /// </summary>
        private bool isShowLoadText = true;
        private GameObject m_go;

        private UITexture m_texBg;

        private UILabel m_updateTipsLabel;
        private UILabel m_updateProgressLabel;

        private UISprite m_updateProgressSprite;

        private UISprite m_bgProgressSprite;
        private UISprite m_bgUnderSprite;

        private UpdateStateMVo m_updateStateMvo;

        /// <summary>
        /// Remembers the state seen last frame so the dot animation restarts whenever the state
        /// changes.
        /// </summary>
        UpdateState lastUpdateState;
        int dotNum = 0;
        float dotTick;
        /// <summary>
        /// Count of finished Awake loads; static so Init can reset it to zero before a new view is
        /// created.
        /// </summary>
        private static int _loadNum = 0;
        /// <summary>
        /// Five suffixes for the animated ellipsis; dotNum indexes this array and cycles 0..4.
        /// </summary>
        static string[] DotStr = {string.Empty, ".", "..", "...", "...."};

        /// <summary>
        /// Builds a 1280x720 height-fitted UI root with an orthographic camera that renders and
        /// receives events only on the "UI" layer. The prefab then loads asynchronously and the
        /// view is attached inside the load callback.
        /// </summary>
        public static void Init(UpdateStateMVo mvo, Action call, Action closeCallack = null)
        {
            GameObject mUIRoot2D = new GameObject("UI Root");
            mUIRoot2D.layer = LayerMask.NameToLayer("UI");
            UIRoot mUIRoot2DRoot = mUIRoot2D.AddComponent<UIRoot>();
            mUIRoot2DRoot.scalingStyle = UIRoot.Scaling.ConstrainedOnMobiles;
            mUIRoot2DRoot.fitHeight = true;
            mUIRoot2DRoot.fitWidth = false;
            mUIRoot2DRoot.manualWidth = 1280;
            mUIRoot2DRoot.manualHeight = 720;
            UIPanel uiPanel = mUIRoot2D.AddComponent<UIPanel>();
            uiPanel.depth = -1;
            GameObject mUICamera = new GameObject("Camera");
            mUICamera.transform.parent = mUIRoot2D.transform;
            Camera cam = mUICamera.AddComponent<Camera>();
            cam.depth = 2;
            cam.clearFlags = CameraClearFlags.Depth;
            cam.orthographic = true;
            cam.orthographicSize = 1f;
            cam.nearClipPlane = -10;
            cam.farClipPlane = 10;
            cam.cullingMask = 1 << LayerMask.NameToLayer("UI");
            cam.eventMask = cam.cullingMask;
            UICamera ui2DCam = mUICamera.AddComponent<UICamera>();
            ui2DCam.eventType = UICamera.EventType.UI_2D;
            ui2DCam.eventReceiverMask = cam.cullingMask;
            ui2DCam.autoHideCursor = false;
            ui2DCam.debug = false;
            
            // Reset before the new view's Awake loads begin counting, so a previous view's count
            // cannot trigger the new callback early.
            _loadNum = 0;
            _call = call;
            _closeCallack = closeCallack;
            
            UpdateManager.Instance.LoadOrDownload(new AssetBundleFileInfo("UIPrefabs/UIUpdate", true, false), fileInfo=>
            {
                // The prefab is instantiated under the root built above, so it renders through the
                // camera created here.
                GameObject go = NGUITools.AddChild(mUIRoot2D, fileInfo.bundle.Load("UIUpdateView") as GameObject);
                // AddComponent runs Awake right away on an active object, so the three asset loads
                // start before the state object is assigned on the next line.
                UpdateProcessView view = go.AddComponent<UpdateProcessView>();
                view.updateStateMvo = mvo;
                _updateStateMVo = mvo;
                // Passing false unloads only the bundle's compressed data; the instantiated prefab
                // keeps its loaded objects.
                fileInfo.Unload(false);
            }, true, true);
        }

        public static UpdateStateMVo GetUpdateState()
        {
            return _updateStateMVo;
        }
        /// <summary>
        /// Called once from each of the three load callbacks in Awake. The third call (count 3)
        /// runs _call and nulls it, so extra calls do nothing.
        /// </summary>
        private void CheckCompletedAndCall()
        {
            _loadNum++;
            if (_loadNum >= 3 && _call != null)
            {
                _call();
                _call = null;
            }
        }
        public UpdateStateMVo updateStateMvo
        {
            set { m_updateStateMvo = value; }
        }
        /// <summary>
        /// Caches child widgets by path, records the bar width, and starts the three independent
        /// loads whose callbacks fill in texture, font and atlas.
        /// </summary>
        void Awake()
        {
            _instance = this;
            m_texBg = NxUICommonTools.GetChild<UITexture>(gameObject, "Bg");
            m_updateTipsLabel = NxUICommonTools.GetChild<UILabel>(gameObject, "Container/Label");
            m_updateProgressLabel = NxUICommonTools.GetChild<UILabel>(gameObject, "Container/Label2");
            // The progress label is forced visible because Update writes to it every frame.
            m_updateProgressLabel.gameObject.SetActive(true);
            m_updateProgressSprite = NxUICommonTools.GetChild<UISprite>(gameObject, "Loading_back/Loading_jindu");
            m_bgProgressSprite = NxUICommonTools.GetChild<UISprite>(gameObject, "Loading_back");
            m_bgUnderSprite = NxUICommonTools.GetChild<UISprite>(gameObject, "Under");
            m_intBarW = m_updateProgressSprite.width;

			string fileNamehd = ResourcePath.GetHashFileName("updateloading_hd") + ".jpg";
			string fileName = ResourcePath.GetHashFileName("updateloading") + ".jpg";
			// Tablet devices get the high-resolution background; both names go through the hash
			// lookup before the ".jpg" extension is added.
			string newFileName = UpdateManager.Instance.isPad()?fileNamehd : fileName;
            UpdateManager.Instance.LoadStreamAssetTexture(newFileName, fileInfo=>
            {
                m_texBg.mainTexture = fileInfo;
                m_texBg.MarkAsChanged();
                CheckCompletedAndCall();
            });
            
            UpdateManager.Instance.LoadOrDownload(new AssetBundleFileInfo("Font/FontSimhei", true, false), fileInfo=>
            {
                // The same font asset goes to both labels, so their text renders once the font
                // arrives.
                m_updateTipsLabel.trueTypeFont = fileInfo.bundle.mainAsset as Font;
                m_updateTipsLabel.MarkAsChanged();
                m_updateProgressLabel.trueTypeFont = fileInfo.bundle.mainAsset as Font;
                m_updateProgressLabel.MarkAsChanged();
                fileInfo.Unload(false);
                CheckCompletedAndCall();
            }, true, true);
            
            UpdateManager.Instance.LoadOrDownload(new AssetBundleFileInfo("UIAtla/AtlasMainMenuB", true, false), fileInfo=>
            {
                // The bundle's main asset is a GameObject carrying the UIAtlas; all three sprites
                // share that atlas.
                UIAtlas atlas = (fileInfo.bundle.mainAsset as GameObject).GetComponent<UIAtlas>();
                m_updateProgressSprite.atlas = atlas;
                m_updateProgressSprite.MarkAsChanged();
                m_bgProgressSprite.atlas = atlas;
                m_bgProgressSprite.MarkAsChanged();
                m_bgUnderSprite.atlas = atlas;
                m_bgUnderSprite.MarkAsChanged();
                fileInfo.Unload(false);
                CheckCompletedAndCall();
            }, true, true);
        }

        /// <summary>
        /// Runs only after both labels are cached, and drives the screen from m_updateStateMvo each
        /// frame. Every state except End and the LoadDll-style states sets the bar width
        /// explicitly.
        /// </summary>
        void Update()
        {
            if(m_updateTipsLabel != null && m_updateProgressLabel != null)
            {
                if(lastUpdateState != m_updateStateMvo.m_updateState)
                {
                    lastUpdateState = m_updateStateMvo.m_updateState;
                    dotTick = 0;
                    dotNum = 0;
                }

                // Advances the ellipsis every 0.2 seconds: at 60 fps that is about every 13
                // frames, cycling "", ".", "..", "...", "....".
                dotTick += Time.deltaTime;
                if(dotTick > 0.2f)
                {
                    dotTick = 0;
                    dotNum = (dotNum + 1) % DotStr.Length;
                }
                m_intBarW = m_bgProgressSprite.width;

                // Each state picks a message with the animated dots appended, and iPhone builds
                // blank the text when isShowLoadText is false.
                switch(m_updateStateMvo.m_updateState)
                {
                case UpdateState.Connecting:
                    if(Application.platform == RuntimePlatform.IPhonePlayer)
                    {
                        if(isShowLoadText)
                        {
                            m_updateTipsLabel.text = string.Format("리소스 업데이트 체크 중{0}", DotStr[dotNum]);
                         
                          
                        }
                        else
                        {
                            m_updateTipsLabel.text = string.Empty;
                        }
                    }
                    else
                    {
                        m_updateTipsLabel.text = string.Format("로드설정 대기 중{0}", DotStr[dotNum]);
                    }

                    m_updateProgressLabel.text = string.Empty;
                    m_updateProgressSprite.width = 0;
                    break;
                case UpdateState.Uncompress:
                    // Fraction of data uncompressed so far; e.g. 30 of 120 units gives 0.25, shown
                    // as 25% with a bar a quarter of the background width.
                    float rate = (float)m_updateStateMvo.m_currentUncompressSize / m_updateStateMvo.m_totalUncompressSize;
                    if(Application.platform == RuntimePlatform.IPhonePlayer)
                    {
                        if(isShowLoadText)
                        {
                            m_updateTipsLabel.text = string.Format("리소스 업데이트 확인 중{0}%{1}", (int)(rate*100), DotStr[dotNum]);
                        }
                        else
                        {
                            m_updateTipsLabel.text = string.Empty;
                        }
                       
                    }
                    else
                    {
                        m_updateTipsLabel.text = string.Format("리소스 압축해제 중{0}%{1}", (int)(rate*100), DotStr[dotNum]);
                    }
                    m_updateProgressLabel.text = string.Empty;
                    m_updateProgressSprite.width = (int)(rate * m_intBarW);
                    break;
                case UpdateState.UpdateEnd:
                    if(Application.platform == RuntimePlatform.IPhonePlayer)
                    {
                        if(isShowLoadText)
                        {
                            m_updateTipsLabel.text = string.Format("이미 최신 버전입니다{0}", DotStr[dotNum]);
                        }
                        else
                        {
                            m_updateTipsLabel.text = string.Empty;
                        }
                    }
                    else
                    {
                        m_updateTipsLabel.text = string.Format("설정 로드 중(데이터 소모 없음){0}", DotStr[dotNum]);
                    }
                    m_updateProgressLabel.text = string.Empty;
                    m_updateProgressSprite.width = 0;
                    break;
                // CloseView deactivates this object, so Update stops running after this frame.
                case UpdateState.End:
                    CloseView();
                    break;
                case UpdateState.LoadDll:
                    m_updateTipsLabel.text = string.Format("코드베이스 설정 로드{0}", DotStr[dotNum]);
                    m_updateProgressLabel.text = string.Empty;
                    break;
                case UpdateState.LoadDll2:
                    m_updateTipsLabel.text = string.Format("코드베이스 설정 예시화{0}", DotStr[dotNum]);
                    m_updateProgressLabel.text = string.Empty;
                    break;
                case UpdateState.LoadDll3:
                    m_updateTipsLabel.text = string.Format("이름공간 초기화{0}", DotStr[dotNum]);
                    m_updateProgressLabel.text = string.Empty;
                    break;
                case UpdateState.LoadDll4:
                    m_updateTipsLabel.text = string.Format("필요한 구성요소 추가{0}", DotStr[dotNum]);
                    m_updateProgressLabel.text = string.Empty;
                    break;
                case UpdateState.MainCSAwake:
                    m_updateTipsLabel.text = string.Format("코드베이스 설정 초기화{0}", DotStr[dotNum]);
                    m_updateProgressLabel.text = string.Empty;
                    break;
                case UpdateState.InitShader:
                    m_updateTipsLabel.text = string.Format("그래픽설정 초기화{0}", DotStr[dotNum]);
                    m_updateProgressLabel.text = string.Empty;
                    break;
                case UpdateState.WrapRegister:
                    m_updateTipsLabel.text = string.Format("실행설정 초기화{0}", DotStr[dotNum]);
                    m_updateProgressLabel.text = string.Empty;
                    break;
                case UpdateState.LuaStartMain:
                    m_updateTipsLabel.text = string.Format("실행환경 확인{0}", DotStr[dotNum]);
                    m_updateProgressLabel.text = string.Empty;
                    break;
                case UpdateState.LuaRequireFirst:
                    m_updateTipsLabel.text = string.Format("실행설정 로드{0}", DotStr[dotNum]);
                    m_updateProgressLabel.text = string.Empty;
                    break;
                // Any other state counts as downloading. With no files to update it shows a
                // checking message and may send the check event. Otherwise it shows size and count
                // totals.
                default:
                    if(m_updateStateMvo.m_totalUpdateCount <= 0)
                    {
                       
                        if(Application.platform == RuntimePlatform.IPhonePlayer)
                        {
                            if(isShowLoadText)
                            {
                                m_updateTipsLabel.text = string.Format("리소스 업데이트 체크 중{0}", DotStr[dotNum]);
                            }
                            else
                            {
                                m_updateTipsLabel.text = string.Empty;
                            }
                        }
                        else
                        {
                            m_updateTipsLabel.text = string.Format("설정 확인 중{0}", DotStr[dotNum]);
                           
                        }
                        
                        m_updateProgressLabel.text = string.Empty;
                        // m_isCheckResources keeps this to one event even though this branch runs
                        // every frame.
                        if(UpdateManager.isUseSDK && m_isCheckResources)
                        {
                            SetRecordPoint(m_strCheckResources);
                        }
                        m_updateProgressSprite.width = 0;
                    }
                    else
                    {
                        m_updateTipsLabel.text = string.Format("총 ({0}M/{1}M)({2}/{3})", (m_updateStateMvo.m_currentUpdateSize / m_fltRate).ToString("f2"), (m_updateStateMvo.m_totalUpdateSize / m_fltRate).ToString("f2"), m_updateStateMvo.m_currentUpdateCount, m_updateStateMvo.m_totalUpdateCount);
                        // Percentage text comes from m_currentDownloadPercentages, which is a
                        // separate figure from the bar width computed below.
                        int rate1 = (int)(m_updateStateMvo.m_currentDownloadPercentages * 100);
                        m_updateProgressLabel.text = string.Format("리소스 다운 중({0}%)", rate1);
                        // Adds the bytes of the file in progress to the finished total, so the bar
                        // moves during a file. E.g. 3,000,000 done plus 1,000,000 in flight out of
                        // 8,000,000 fills half the bar.
                        float currentDownloadSize = m_updateStateMvo.m_currentUpdateSize + m_updateStateMvo.m_currentBytesDownloaded;
                        m_updateProgressSprite.width = (int)(m_intBarW * currentDownloadSize / m_updateStateMvo.m_totalUpdateSize);
                        if(UpdateManager.isUseSDK)
                        {
                            // Sends the completed share of the total as a percentage;
                            // SetRecordPoint keeps only nonzero multiples of ten.
                            SetRecordPoint(m_strUpdateResources, (int)(m_updateStateMvo.m_currentUpdateSize / m_updateStateMvo.m_totalUpdateSize * 100));
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Sends a RecordPoint JSON event (type, Unix time in seconds as a string, device id, and
        /// for downloads a percentage) through the SDK interface.
        /// </summary>
        private void SetRecordPoint(string type, int value = 0)
        {
            //unit sec
            if(type == m_strCheckResources)
            {
                // Seconds since 1970-01-01 UTC.
                TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
                long val = Convert.ToInt64(ts.TotalSeconds);
                string strTime = val.ToString();
                m_isCheckResources = false;
                JsonData jd = new JsonData();
                jd["type"] = type;
                jd["time"] = strTime;
                jd["deviceId"] = NxSDKInterfaceInit.Instance.GetDeviceId();
                NxSDKInterfaceInit.Instance.syveMexInvokeMethod("RecordPoint", jd.ToJson());
            }
            else if(type == m_strUpdateResources)
            {
                // Built on first use with keys 10, 20, ... 100, all false. Each key flips to true
                // when sent, so each milestone goes out only once.
                if(m_checkUpdateDic == null)
                {
                    m_checkUpdateDic = new Dictionary<int, bool>();
                    for(int i = 10; i <= 100; i += 10)
                    {
                        m_checkUpdateDic.Add(i, false);
                    }
                }
                // Only exact multiples of ten pass. E.g. 40 is sent once, while 45 and 0 are
                // dropped, so the subtraction below leaves value unchanged.
                if(value != 0 && value % 10 == 0)
                {
                    value -= value % 10;
                    if(m_checkUpdateDic.ContainsKey(value) && !m_checkUpdateDic[value])
                    {
                        m_checkUpdateDic[value] = true;
                        TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
                        string strTime = Convert.ToInt64(ts.TotalSeconds).ToString();
                        JsonData jd = new JsonData();
                        jd["type"] = type;
                        jd["value"] = value;
                        jd["time"] = strTime;
                        jd["deviceId"] = NxSDKInterfaceInit.Instance.GetDeviceId();
                        NxSDKInterfaceInit.Instance.syveMexInvokeMethod("RecordPoint", jd.ToJson());
                    }
                }
            }
        }
        private bool m_isUpdateProgressLeft = false;
        private Dictionary<int, bool> m_checkUpdateDic;
        /// <summary>
        /// Returns early when the requested side matches the current one. Both branches set the
        /// same position and differ only in pivot.
        /// </summary>
        private void SetUpdateProgressPivot(bool isLeft = false)
        {
            if(m_isUpdateProgressLeft != isLeft)
            {
                m_isUpdateProgressLeft = isLeft;
            }
            else
            {
                return;
            }
            if(isLeft)
            {
                m_updateProgressLabel.transform.localPosition = new Vector3(-112, 48, 0);
                m_updateProgressLabel.pivot = UIWidget.Pivot.Left;
            }
            else
            {
                m_updateProgressLabel.transform.localPosition = new Vector3(-112, 48, 0);
                m_updateProgressLabel.pivot = UIWidget.Pivot.Center;
            }
        }
        /// <summary>
        /// Expects jd["data"] to be a JSON object. LoadingBar "1" or a missing key shows the bar,
        /// with the under sprite at 0.58 alpha. Any other value makes all three sprites transparent
        /// and turns off the iPhone status text.
        /// </summary>
        public void GotInitJsonData(JsonData jd)
        {
            JsonData jsondata = jd["data"];
            // JsonData is cast to IDictionary so the key can be tested without an exception for a
            // missing entry.
            if(((IDictionary)jsondata).Contains("LoadingBar"))
            {
                string val = (string)jsondata["LoadingBar"];
                if(val == "1")
                {
                    m_updateProgressSprite.color = new Color(1, 1, 1, 1);
                    m_bgProgressSprite.color = new Color(1, 1, 1, 1);
                    m_bgUnderSprite.color = new Color(1, 1, 1, 0.58f);
                    
                    isShowLoadText = true;
  
                }
                else
                {
                    m_updateProgressSprite.color = new Color(1, 1, 1, 0);
                    m_bgProgressSprite.color = new Color(1, 1, 1, 0);
                    m_bgUnderSprite.color = new Color(1, 1, 1, 0);
                    isShowLoadText = false;
                }
            }
            else
            {
                m_updateProgressSprite.color = new Color(1, 1, 1, 1);
                m_bgProgressSprite.color = new Color(1, 1, 1, 1);
                m_bgUnderSprite.color = new Color(1, 1, 1, 0.58f);
                isShowLoadText = true;
            }                
        }

        /// <summary>
        /// Records the 100% milestone, hides the view, and fires the close callback once. The
        /// milestone dictionary stops 100 from being sent twice when OnDestroy records it again.
        /// </summary>
        public void CloseView()
        {
            SetRecordPoint(m_strUpdateResources, 100);
            gameObject.SetActive(false);
            if(_closeCallack != null)
            {
                _closeCallack();
                _closeCallack = null;
            }
        }
        public void OpenView()
        {
            this.gameObject.SetActive(true);
        }
        /// <summary>
        /// Drops references to the texture, atlases and font so UnloadUnusedAssets can release
        /// them, then forces a garbage collection.
        /// </summary>
        void OnDestroy()
        {
            SetRecordPoint(m_strUpdateResources, 100);
            m_texBg.mainTexture = null;
            m_bgProgressSprite.atlas = null;
            m_updateProgressSprite.atlas = null;
            m_updateTipsLabel.trueTypeFont = null;
            m_updateProgressLabel.trueTypeFont = null;
            m_bgUnderSprite.atlas = null;

            Resources.UnloadUnusedAssets();
            GC.Collect();
        }
    }
}

/*
 * Shows a modal network-error dialog with two buttons and reports the user's choice through a
 * callback. On the first show it loads a font bundle and a common atlas bundle in parallel, then
 * loads the panel prefab, wires its labels, sprites and click handlers, and keeps it for later
 * shows, which only update the texts and reactivate it. Each click logs a timestamped event
 * through the SDK, hides the panel and calls the callback with true or false. Destroy releases the
 * panel and its asset references so the next show loads everything again.
 */
using UnityEngine;
using System;

using Resource;
using PluginSDK;
using LitJson;

public class NetErrorView
{
	private string _btnOkText = string.Empty;
	private string _btnCancelText = string.Empty;
	
	private static NetErrorView _instance;
	private GameObject _go;
	
	// 页面元素
	private UILabel _contentLabel;
	private UILabel _btnOkLabel;
	private UILabel _btnCancelLabel;
	private UISprite _bgSprite;
	private UISprite _btnOkSprite;
	private UISprite _btnCancelSprite;
	private GameObject _btnOkObj;
	private GameObject _btnCancelObj;
	private UIButton _btnCancelBtn;
	private string _content;
	
	private Action<bool> _callback;

	public NetErrorView(){}
	
	
	public static NetErrorView Instance
	{
		get {	
			if(_instance == null)
			{
				_instance = new NetErrorView();
			}
			return _instance;
		}
	}
	
	/// <summary>
	/// Stays 0 until the first load starts and is set to 1 before the asynchronous loads. Only
	/// Destroy sets it back to 0, so calls that arrive while loading do not start a second load.
	/// </summary>
	int widgetState = 0;//0 未开始, 1Loading
	UIAtlas altasB1;
	UIAtlas altasB3;
	Font FontSimhei;
	/// <summary>
	/// The arguments are stored before the null check, so a call made during loading still replaces
	/// the text and callback, and the panel built by OnLoadEnd shows the latest call's values. An
	/// empty msg falls back to the built-in message.
	/// </summary>
	public void ShowNetErrorView(string msg = "", Action<bool> callback = null, string btnOk = "다시 연결", string btnCancel = "게임 종료")
	{
		_content = msg;
		_callback = callback;
		_btnOkText = btnOk;
		_btnCancelText = btnCancel;
		if (null == _go)
		{
			if (widgetState != 0) {
				return;
			}
			widgetState = 1;

			// Counts finished bundle loads. Whichever callback raises it to 2 calls
			// LoadGameobject, so the prefab is built only after both FontSimhei and altasB1 are
			// set, in either completion order.
			int step = 0;
			UpdateManager.Instance.LoadOrDownload(new AssetBundleFileInfo("Font/FontSimhei", true, false), (fileInfo)=>{
				// Unload(false) drops the bundle but keeps the loaded asset, so FontSimhei stays
				// usable.
				FontSimhei = fileInfo.bundle.mainAsset as Font;
				fileInfo.Unload(false);
				if((++step)==2)
				{
					LoadGameobject();
				}
			}, true, true);

			UpdateManager.Instance.LoadOrDownload(new AssetBundleFileInfo("UIAtla/AtlasCommonB1", true, false), (fileInfo)=>{
				altasB1 = (fileInfo.bundle.mainAsset as GameObject).GetComponent<UIAtlas>();
				fileInfo.Unload(false);
				if((++step)==2)
				{
					LoadGameobject();
				}
			}, true, true);
		}
		else
		{
			_go.SetActive(true);
			_contentLabel.text = _content == string.Empty ? "서버 연결 실패, 네트워크를 확인해주세요!" : _content;
			_btnOkLabel.text = _btnOkText;
			_btnCancelLabel.text = _btnCancelText;
		}
	}


	void LoadGameobject()
	{
		// The panel is parented under the scene object named "UI Root". The bundle is unloaded
		// only after OnLoadEnd has wired the new instance.
		UpdateManager.Instance.LoadOrDownload(new AssetBundleFileInfo("UIPrefabs/UIUpdate", true, false), (fileInfo)=>{
			GameObject uiRoot = GameObject.Find ("UI Root");
			GameObject go = NGUITools.AddChild(uiRoot, fileInfo.bundle.Load("UINetErrorPanel2") as GameObject);
			OnLoadEnd(go);
			fileInfo.Unload(false);
		}, true, true);
	}
	
	
	void OnLoadEnd(GameObject go)
	{
		_go = go;
		
		// Field names and child names are crossed. The Ok fields point at the child "btnCancel"
		// and the Cancel fields at "btnOk", and labels, sprites and click handlers all follow this
		// mapping. The btnOk text and OnOkClick therefore land on the child "btnCancel", so these
		// lookups must be changed together.
		_btnOkObj = NxUICommonTools.GetChild(go, "btnCancel");
		_btnCancelObj = NxUICommonTools.GetChild(go, "btnOk");
		_btnOkSprite = NxUICommonTools.GetChild<UISprite>(go, "btnCancel");
		_btnCancelSprite = NxUICommonTools.GetChild<UISprite>(go, "btnOk");
		_btnOkLabel = NxUICommonTools.GetChild<UILabel>(go, "btnCancel/Label");
		_btnCancelLabel = NxUICommonTools.GetChild<UILabel>(go, "btnOk/Label");
		_btnCancelBtn = NxUICommonTools.GetChild<UIButton>(go, "btnOk");
		_bgSprite = NxUICommonTools.GetChild<UISprite>(go, "Texture");
		
		_contentLabel = NxUICommonTools.GetChild<UILabel>(go, "Msg");
		
		// MarkAsChanged follows each font or atlas swap so NGUI rebuilds the widget with the new
		// asset.
		_contentLabel.trueTypeFont = FontSimhei;
		_contentLabel.MarkAsChanged();
		_btnOkLabel.trueTypeFont = FontSimhei;
		_btnOkLabel.MarkAsChanged();
		_btnCancelLabel.trueTypeFont = FontSimhei;
		_btnCancelLabel.MarkAsChanged();
		
		_bgSprite.atlas = altasB1;
		_bgSprite.MarkAsChanged();
		
		_btnOkSprite.atlas = altasB1;
		_btnOkSprite.MarkAsChanged();
		
		_btnCancelSprite.atlas = altasB1;
		_btnCancelSprite.MarkAsChanged();
		// Only the "btnOk" child has its sprite and every button state forced to the same sprite
		// name.
		_btnCancelSprite.spriteName = "role_button_normal";
		_btnCancelBtn.hoverSprite = "role_button_normal";
		_btnCancelBtn.normalSprite = "role_button_normal";
		_btnCancelBtn.pressedSprite = "role_button_normal";
		
		
		UIEventListener.Get(_btnOkObj).onClick = OnOkClick;
		UIEventListener.Get(_btnCancelObj).onClick = OnCancleClick;

		_contentLabel.text = _content == string.Empty ? "서버 연결 실패, 네트워크를 확인해주세요!" : _content;
		_btnOkLabel.text = _btnOkText;
		_btnCancelLabel.text = _btnCancelText;
		_go.SetActive(true);

	}
	
	//Callback Function
	void OnOkClick(GameObject go)
	{
		// Whole seconds since the Unix epoch, rounded by Convert.ToInt64. A TotalSeconds of 12.6
		// becomes "13", and 12.5 becomes "12" because halves round to even.
		TimeSpan timestamp = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
		string timeStamp = Convert.ToInt64(timestamp.TotalSeconds).ToString();
		JsonData jsonData = new JsonData ();
		jsonData ["type"] = "NetErrorClick:true";
		jsonData ["value"] = string.Empty;
		jsonData ["time"] = timeStamp;
		jsonData ["deviceId"] = NxSDKInterfaceInit.Instance.GetDeviceId ();
		NxSDKInterfaceInit.Instance.syveMexInvokeMethod ("RecordPoint", jsonData.ToJson ());

		// The panel is hidden before the callback runs. A callback that calls ShowNetErrorView
		// again therefore leaves the panel visible.
		_go.SetActive (false);
		if (_callback != null) {
			_callback (true); 
		}
	}
	
	void OnCancleClick(GameObject go)
	{
		// Logs the same event record as OnOkClick, but with the false type and then
		// callback(false).
		TimeSpan timestamp = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
		string timeStamp = Convert.ToInt64(timestamp.TotalSeconds).ToString();
		JsonData jsonData = new JsonData ();
		jsonData ["type"] = "NetErrorClick:false";
		jsonData ["value"] = string.Empty;
		jsonData ["time"] = timeStamp;
		jsonData ["deviceId"] = NxSDKInterfaceInit.Instance.GetDeviceId ();
		NxSDKInterfaceInit.Instance.syveMexInvokeMethod ("RecordPoint", jsonData.ToJson ());

		_go.SetActive (false);
		if (_callback != null) {
			_callback (false); 
		}
	}
	
	/// <summary>
	/// Font and atlas references are cleared before DestroyImmediate so that UnloadUnusedAssets can
	/// free those assets. Resetting widgetState makes the next show reload the bundles. Nothing
	/// happens if the panel was never built.
	/// </summary>
	public void Destroy () {
		if (null != _go) {
			_go.SetActive (false);
			_contentLabel.trueTypeFont = null;
			_btnOkLabel.trueTypeFont = null;
			_btnCancelLabel.trueTypeFont = null;
			_btnOkSprite.atlas = null;
			_btnCancelSprite.atlas = null;
			_bgSprite.atlas = null;
			
			UnityEngine.Object.DestroyImmediate(_go);
			_go = null;
			widgetState = 0;
			
			Resources.UnloadUnusedAssets ();
			GC.Collect ();
		}
	}
}

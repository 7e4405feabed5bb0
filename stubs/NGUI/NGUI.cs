// Stand-in for the NGUI library: the widgets, root, camera, event listener and tools the client calls.
// A label logs its text when it changes, when it is shown again and when it is hidden: that is the screen's stand-in.
using UnityEngine;

public class UIWidget : MonoBehaviour
{
	public enum Pivot { Left, Center }

	public int width;
	public Color color;
	public Pivot pivot;

	public void MarkAsChanged()
	{
	}
}

public class UILabel : UIWidget
{
	string mText = string.Empty;
	public Font trueTypeFont;

	public string text
	{
		get { return mText; }
		set
		{
			if (value == mText) return;
			mText = value;
			Debug.Log(string.Format("[UILabel {0}] {1}", gameObject.name, value));
		}
	}

	void OnEnable()
	{
		if (mText.Length > 0) Debug.Log(string.Format("[UILabel {0}] {1}", gameObject.name, mText));
	}

	void OnDisable()
	{
		Debug.Log(string.Format("[UILabel {0}] hidden", gameObject.name));
	}
}

public class UISprite : UIWidget
{
	public UIAtlas atlas;
	public string spriteName;
}

public class UITexture : UIWidget
{
	public Texture mainTexture;
}

public class UIAtlas : MonoBehaviour
{
}

public class UIButton : MonoBehaviour
{
	public string normalSprite;
	public string hoverSprite;
	public string pressedSprite;
}

public class UIRoot : MonoBehaviour
{
	public enum Scaling { ConstrainedOnMobiles }

	public Scaling scalingStyle;
	public bool fitWidth;
	public bool fitHeight;
	public int manualWidth;
	public int manualHeight;
}

public class UIPanel : MonoBehaviour
{
	public int depth;
}

public class UICamera : MonoBehaviour
{
	public enum EventType { UI_2D }

	public EventType eventType;
	public int eventReceiverMask;
	public bool autoHideCursor;
	public bool debug;
}

public class UIEventListener : MonoBehaviour
{
	public delegate void VoidDelegate(GameObject go);

	public VoidDelegate onClick;

	public static UIEventListener Get(GameObject go)
	{
		UIEventListener listener = go.GetComponent<UIEventListener>();
		if (listener == null)
		{
			listener = go.AddComponent<UIEventListener>();
		}
		return listener;
	}
}

public class NGUITools
{
	// Instantiates a prefab under a parent, on the parent's layer.
	public static GameObject AddChild(GameObject parent, GameObject prefab)
	{
		GameObject go = Object.Instantiate(prefab) as GameObject;
		if (parent != null)
		{
			go.transform.parent = parent.transform;
			go.layer = parent.layer;
		}
		return go;
	}
}

/*
 * Finds a child by a slash-separated path and returns its game object or one of its components, or
 * null if the path is absent.
 */
using UnityEngine;

public class NxUICommonTools
{
	public static GameObject GetChild(GameObject go, string path)
	{
		Transform child = go.transform.Find(path);
		return child == null ? null : child.gameObject;
	}

	public static T GetChild<T>(GameObject go, string path) where T : Component
	{
		Transform child = go.transform.Find(path);
		return child == null ? null : child.GetComponent<T>();
	}
}

/*
 * Loads channel.txt from StreamingAssets, with a URL built per platform, into the static channel
 * flag and language. LoadChannelFlag is a coroutine, so both fields stay null until its download
 * has finished.
 */
using System;
using System.Collections;
using UnityEngine;

public class ChannelConfig
{
	public static string strChannelFlag = null;
	public static string strLanguage = null;

	public static string strSystem
	{
		get { return Application.platform.ToString(); }
	}

	// StreamingAssets as the platform's loaders want it.
	public static string streamingPath
	{
		get
		{
			// On Android the streaming path is already a jar: URL, so no file scheme is added.
			if (Application.platform == RuntimePlatform.Android)
			{
				return Application.streamingAssetsPath;
			}
			if (Application.platform == RuntimePlatform.IPhonePlayer)
			{
				return "file://" + Application.streamingAssetsPath;
			}
			return "file:///" + Application.streamingAssetsPath;
		}
	}

	// channel.txt: the channel flag on the first line, the language on the second.
	public static IEnumerator LoadChannelFlag()
	{
		WWW www = new WWW(streamingPath + "/channel.txt");
		yield return www;
		if (!string.IsNullOrEmpty(www.error))
		{
			Debugger.LogError(string.Format("Load Channel File Failed: {0}", www.error));
			www.Dispose();
			yield break;
		}
		// Blank lines and \r\n pairs give no empty entries, but the file needs at least two
		// non-empty lines.
		string[] lines = www.text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
		strChannelFlag = lines[0].Trim();
		strLanguage = lines[1].Trim();
		www.Dispose();
		Debugger.Log(string.Format("----channel----:{0} language:{1}", strChannelFlag, strLanguage));
	}
}

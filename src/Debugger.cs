/*
 * Thin static wrappers over Unity's Debug log; the format overload formats only when arguments are
 * given.
 */
using UnityEngine;

public class Debugger
{
	public static void Log(string message)
	{
		Debug.Log(message);
	}

	public static void Log(string format, params object[] args)
	{
		Debug.Log(args.Length > 0 ? string.Format(format, args) : format);
	}

	public static void LogError(string message)
	{
		Debug.LogError(message);
	}
}

// Stand-in for the host: plays the Unity player. Sets the data, StreamingAssets and persistent paths
// and the platform, creates the first scene's object with ApplicationStart and runs frames until
// Application.Quit, Ctrl-C or the given seconds.
// Usage: Player DATA_DIR [--platform NAME] [--persistent DIR] [--seconds N]
using System;
using System.IO;
using System.Threading;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: Player DATA_DIR [--platform NAME] [--persistent DIR] [--seconds N]");
            return 2;
        }
        Application.dataPath = Path.GetFullPath(args[0]);
        Application.streamingAssetsPath = Path.Combine(Application.dataPath, "StreamingAssets");
        Application.persistentDataPath = Path.GetFullPath("persistent");
        double seconds = 0;
        for (int i = 1; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--platform": Application.platform = (RuntimePlatform)Enum.Parse(typeof(RuntimePlatform), args[i + 1]); break;
                case "--persistent": Application.persistentDataPath = Path.GetFullPath(args[i + 1]); break;
                case "--seconds": seconds = double.Parse(args[i + 1]); break;
                default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
            }
        }
        Console.CancelKeyPress += (sender, e) => { e.Cancel = true; Application.Quit(); };

        new GameObject("ApplicationStart").AddComponent<ApplicationStart>();
        DateTime start = DateTime.Now;
        while (PlayerLoop.RunFrame())
        {
            if (seconds > 0 && (DateTime.Now - start).TotalSeconds > seconds) Application.Quit();
            Thread.Sleep(10);
        }
        return 0;
    }
}

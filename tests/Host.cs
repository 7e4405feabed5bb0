/*
 * Gives each test a fresh client environment: a temporary folder with a copy of
 * src/StreamingAssets whose initurl.txt points at a loopback Server, Application paths set to it,
 * static fields restored, and console output captured for searching. A test creates a Host, adds
 * ApplicationStart with Launch, and drives frames with Run or RunUntilLogged until a condition
 * holds; Dialog and Click then find and answer the error panel. Restart starts the program again
 * in the same folders, and Dispose resets the loop, restores the console, stops the server and
 * deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using LitJson;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// The host's part for a test: an empty scene, the code's static state as at start, a copy of the
// shipped StreamingAssets whose init URLs point at the test's own loopback server, and the log.
public sealed class Host : IDisposable
{
    public static readonly string Root = FindRoot();
    /// <summary>
    /// Read once, when Host is first used. Reading a static field through reflection runs that
    /// type's static initializer first, so the saved values are those after initialization.
    /// </summary>
    static readonly List<KeyValuePair<FieldInfo, object>> initial = Statics();
    /// <summary>
    /// One temporary folder for each Host, deleted with everything in it by Dispose.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("client").FullName;
    public readonly Server Server = new Server();
    readonly StringWriter log = new StringWriter();
    readonly TextWriter console = Console.Out;

    public Host(RuntimePlatform platform = RuntimePlatform.WindowsPlayer)
    {
        Copy(Path.Combine(Root, "src", "StreamingAssets"), Path.Combine(Dir, "StreamingAssets"));
        Application.dataPath = Path.Combine(Root, "src");
        Application.streamingAssetsPath = Path.Combine(Dir, "StreamingAssets");
        Application.persistentDataPath = Directory.CreateDirectory(Path.Combine(Dir, "persistent")).FullName;
        // Replaces the fixed address in the copied initurl.txt with this server's URL. The shipped
        // file under src is left untouched.
        Edit("initurl.txt", "http://127.0.0.1:8765/", Server.Url);
        // From here on console output goes into log, which Logged, Count and Assert search.
        Console.SetOut(log);
        Restart(platform);
    }

    // A new start of the program in the same folders (PlayerPrefs and downloads stay).
    public void Restart(RuntimePlatform platform = RuntimePlatform.WindowsPlayer)
    {
        // The old scene is destroyed before the static fields are written back, so its objects are
        // gone before their static state changes.
        PlayerLoop.Reset();
        // Only fields that are neither const nor readonly are restored. Objects held in readonly
        // fields keep whatever state the previous run left in them.
        foreach (KeyValuePair<FieldInfo, object> field in initial) field.Key.SetValue(null, field.Value);
        Application.platform = platform;
        // The server thread adds to Requests under the same lock.
        lock (Server.Requests) Server.Requests.Clear();
        log.GetStringBuilder().Clear();
    }

    public string Streaming(string name) { return Path.Combine(Application.streamingAssetsPath, name); }
    public string Persistent(string name) { return Path.Combine(Application.persistentDataPath, name); }

    public void Edit(string streamingFile, string from, string to)
    {
        File.WriteAllText(Streaming(streamingFile), File.ReadAllText(Streaming(streamingFile)).Replace(from, to));
    }

    public ApplicationStart Launch()
    {
        return new GameObject("ApplicationStart").AddComponent<ApplicationStart>();
    }

    public bool Logged(string text) { return Count(text) > 0; }

    public int Count(string text)
    {
        string all = log.ToString();
        int count = 0;
        // The search resumes one character after each match, so overlapping matches count: "aa"
        // occurs twice in "aaa".
        for (int i = all.IndexOf(text); i >= 0; i = all.IndexOf(text, i + 1)) count++;
        return count;
    }

    /// <summary>
    /// The condition is checked before each frame, so one that already holds returns true without
    /// running a frame. On timeout it returns false and throws nothing; there is a 2 ms pause
    /// between frames.
    /// </summary>
    public bool Run(Func<bool> done, double seconds = 20)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.Now > end) return false;
            PlayerLoop.RunFrame();
            Thread.Sleep(2);
        }
        return true;
    }

    public bool RunUntilLogged(string text) { return Run(() => Logged(text)); }

    // The panel of the dialog with the given message, once it shows.
    public GameObject Dialog(string message)
    {
        Assert(RunUntilLogged("[UILabel Msg] " + message), "dialog " + message);
        // Returns null if no object named UINetErrorPanel2 is found.
        return GameObject.Find("UINetErrorPanel2");
    }

    public void Click(GameObject panel, string button)
    {
        GameObject go = panel.transform.Find(button).gameObject;
        // Calls the button's click delegate directly. A button name that is not found makes Find
        // return null and the .gameObject access throw.
        UIEventListener.Get(go).onClick(go);
    }

    public void Assert(bool condition, string what)
    {
        // The whole captured log goes into the failure message.
        if (!condition) throw new Xunit.Sdk.XunitException(what + " failed; log:\n" + log);
    }

    public void Dispose()
    {
        PlayerLoop.Reset();
        Console.SetOut(console);
        Server.Dispose();
        Directory.Delete(Dir, true);
    }

    // The code's static fields as they are before any of it runs.
    static List<KeyValuePair<FieldInfo, object>> Statics()
    {
        List<KeyValuePair<FieldInfo, object>> fields = new List<KeyValuePair<FieldInfo, object>>();
        foreach (Type type in typeof(ApplicationStart).Assembly.GetTypes())
        {
            // Open generic types are skipped because their static fields cannot be read without
            // type arguments; types whose names contain '<' are skipped as well.
            if (type.IsGenericTypeDefinition || type.Name.Contains("<")) continue;
            foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!field.IsLiteral && !field.IsInitOnly) fields.Add(new KeyValuePair<FieldInfo, object>(field, field.GetValue(null)));
            }
        }
        return fields;
    }

    static string FindRoot()
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "src", "Client.csproj"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    static void Copy(string from, string to)
    {
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // File.Copy is called without overwrite, so it throws if a target already exists.
            File.Copy(file, target);
        }
    }
}

// The test's platform server and CDN on 127.0.0.1: the stand-in server's www/ files, the init
// answer (null answers 404; with a posted key, its data DES-encrypted with it), and a record of the requests and posted forms.
public sealed class Server : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    public readonly string Url;
    public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    public readonly List<string> Requests = new List<string>();
    public string Init;

    public Server()
    {
        // Binding to port 0 makes the system choose a free port. The listener is stopped right
        // away and the port is then given to HttpListener.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = "http://127.0.0.1:" + port + "/";
        string www = Path.Combine(Host.Root, "stubs", "server", "www");
        foreach (string file in Directory.GetFiles(www, "*", SearchOption.AllDirectories))
        {
            // Keys are "/" plus the path relative to www, so request paths such as
            // "/Window/version.assetbundle" can be looked up directly.
            Files["/" + Path.GetRelativePath(www, file)] = File.ReadAllBytes(file);
        }
        // The {host} placeholder in init.json is replaced by this server's address and port.
        Init = Encoding.UTF8.GetString(Files["/init.json"]).Replace("{host}", "127.0.0.1:" + port);
        listener.Prefixes.Add(Url);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Set(string path, string text) { Files[path] = Encoding.UTF8.GetBytes(text); }

    public bool Got(string request) { lock (Requests) return Requests.Exists(r => r.Contains(request)); }

    void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            // GetContext throws once Dispose has closed the listener, which ends this thread.
            try { context = listener.GetContext(); } catch (Exception) { return; }
            string path = context.Request.Url.AbsolutePath;
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            // Each request is recorded as "METHOD path body", with the body URL-decoded, so Got
            // can match any part of it by substring.
            lock (Requests) Requests.Add(context.Request.HttpMethod + " " + path + " " + WebUtility.UrlDecode(body));
            byte[] reply;
            // GET gives the stored file, or 404 when the path is missing. A POST to a path ending
            // in log_error.php always gets the fixed reply; any other POST gets 404 while Init is
            // null, and Answer otherwise.
            if (context.Request.HttpMethod != "POST") Files.TryGetValue(path, out reply);
            else reply = path.EndsWith("log_error.php") ? new byte[] { 0x6f, 0x6b } : Init == null ? null : Encoding.UTF8.GetBytes(Answer(body));
            context.Response.StatusCode = reply == null ? 404 : 200;
            if (reply != null) context.Response.OutputStream.Write(reply, 0, reply.Length);
            context.Response.Close();
        }
    }

    // As the platform server answers a posted key: data as base64 of DES-CBC with the key as key and IV.
    string Answer(string body)
    {
        // The key must be exactly eight lowercase letters, which is the eight bytes a DES key and
        // IV take. Without a key, Init is sent unchanged.
        Match key = Regex.Match(body, "&key=([a-z]{8})");
        if (!key.Success) return Init;
        JsonData answer = JsonMapper.ToObject(Init);
        DES des = DES.Create();
        des.Key = des.IV = Encoding.ASCII.GetBytes(key.Groups[1].Value);
        byte[] data = Encoding.UTF8.GetBytes(answer["data"].ToJson());
        // Only the data member is replaced, by base64 text; the rest of the answer stays as JSON.
        // DES from .NET defaults to CBC with PKCS7 padding.
        answer["data"] = Convert.ToBase64String(des.CreateEncryptor().TransformFinalBlock(data, 0, data.Length));
        return answer.ToJson();
    }

    public void Dispose() { listener.Close(); }
}

// The game proper, which the host hands in.
public class MainApp : MonoBehaviour
{
    void Start()
    {
        // The tests wait for this log line to know the updater handed over to the game.
        Debug.Log("MainApp started");
        // Moves the update view's state to End once the game starts.
        Resource.UpdateProcessView.GetUpdateState().m_updateState = Resource.UpdateState.End;
    }
}

namespace Dalmedex.NX
{
    // The game's code that the WP8 player loads from the code bundle.
    public class Main : MonoBehaviour
    {
        /// <summary>
        /// Logs a line that can be searched for with Logged, like MainApp does.
        /// </summary>
        void Start() { Debug.Log("Dalmedex.NX.Main started"); }
    }
}

// Stand-in for the Unity engine: WWW and WWWForm over local files and HTTP (http_proxy is honoured).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWW : IDisposable
    {
        static readonly HttpClient client = new HttpClient();
        readonly string url;
        byte[] data;
        string failure;
        AssetBundle bundle;
        bool disposed;
        internal volatile bool done;

        public WWW(string url) : this(url, null) { }

        public WWW(string url, WWWForm form)
        {
            this.url = url;
            Task.Run(() => Fetch(form));
        }

        void Fetch(WWWForm form)
        {
            try
            {
                if (url.StartsWith("http://") || url.StartsWith("https://"))
                {
                    HttpResponseMessage response = form == null ? client.GetAsync(url).Result
                        : client.PostAsync(url, new FormUrlEncodedContent(form.fields)).Result;
                    data = response.Content.ReadAsByteArrayAsync().Result;
                    if (!response.IsSuccessStatusCode) failure = (int)response.StatusCode + " " + response.ReasonPhrase;
                }
                else
                {
                    string path = url.StartsWith("file://") ? url.Substring("file://".Length) : url;
                    int query = path.IndexOf('?');
                    if (query >= 0) path = path.Substring(0, query);
                    while (path.StartsWith("//")) path = path.Substring(1);
                    data = File.ReadAllBytes(path);
                }
            }
            catch (Exception e)
            {
                failure = (e.InnerException ?? e).Message;
            }
            done = true;
        }

        void Check()
        {
            if (disposed) throw new ObjectDisposedException("WWW", "The WWW has already been disposed.");
        }

        public bool isDone { get { Check(); return done; } }
        /// <summary>
        /// Progress is only ever 0 or 1 here; Unity reports values in between while a download
        /// runs.
        /// </summary>
        public float progress { get { Check(); return done ? 1f : 0f; } }
        public string error { get { Check(); return done ? failure : null; } }
        public byte[] bytes { get { Check(); return data ?? new byte[0]; } }
        public string text { get { return Encoding.UTF8.GetString(bytes); } }
        /// <summary>
        /// Returns a new empty Texture2D and ignores the downloaded bytes, whereas Unity decodes
        /// the image data.
        /// </summary>
        public Texture2D texture { get { Check(); return new Texture2D(); } }

        public AssetBundle assetBundle
        {
            get
            {
                if ((object)bundle == null) bundle = AssetBundle.CreateFromMemoryImmediate(bytes);
                return bundle;
            }
        }

        public void Dispose() { disposed = true; }
    }

    public class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value)
        {
            fields.Add(new KeyValuePair<string, string>(fieldName, value));
        }
    }
}

/*
 * Sends client error reports to a logging endpoint, but only when the update configuration held by
 * UpdateManager turns the feature on. UploadError checks that switch and passes the report to
 * SendError. SendError builds a signed form and hands it to Post, which runs the request as a
 * coroutine on UpdateManager. No role or account details are filled in, so those fields are always
 * sent as zero or empty.
 */
namespace Resource
{
	using Debugger = UnityEngine.Debug;
	using System.Collections;
	using System.Collections.Generic;
	using UnityEngine;
    using System.Security.Cryptography;
    using System.Text;
    using System;
    using LitJson;
    public class PluginErrorUpload
    {
        private static PluginErrorUpload manager;
        /// <summary>
        /// 单例类。
        /// </summary>
        public static PluginErrorUpload Instance
        {
            // Created on first access and reused afterwards.
            get
            {
                if (manager == null)
                {
                    manager = new PluginErrorUpload();
                }
                return manager;
            }
        }

        public string ClientErrorUploadURLTEST = "http://www.errorlog.example/api/game/log_error.php";
        public string ClientErrorUploadURL = "http://203.0.113.10:8020/tools/log_error.php";

        /// <summary>
        /// Does nothing unless the config has a "data" object whose "PluginErrorUpload" entry is
        /// the string "true". Any exception, including a failed cast when that entry is not a
        /// string, is caught and ignored, so calling this never throws.
        /// </summary>
        public void UploadError(string strLog, string strTrace)
        {
            try
            {
                JsonData jsonUpdata = UpdateManager.jsonData;
                if (jsonUpdata == null)
                {
                    return;
                }
                if (!((IDictionary)jsonUpdata).Contains("data"))
                {
                    return;
                }

                JsonData Data = jsonUpdata["data"];

                if (((IDictionary)Data).Contains("PluginErrorUpload"))
                {
                    string sPluginErrorUpload = (string)Data["PluginErrorUpload"];
                    if (sPluginErrorUpload == "true")
                    {
                        SendError(strLog, strTrace);
                    }

                }

            }
            catch (System.Exception)
            {

            }

        }

        /// <summary>
        /// The editor is filtered out first, so of the two Windows names only WindowsPlayer ever
        /// reaches the test URL below.
        /// </summary>
        void SendError(string strLog, string strTrace)
        {
            string OS = System.Enum.GetName(typeof(RuntimePlatform), Application.platform);
            if(OS=="WindowsEditor")
            {
                return;
            }
            int roleId = 0;
            int lv =0;
            string roleName = string.Empty;
            string accname = string.Empty;
            string ChannelFlag = ChannelConfig.strChannelFlag;
            if (ChannelFlag == null) ChannelFlag = string.Empty;
            int serverNum = 0;
            string Version = UpdateManager.Instance.GetCurrentVersion();
             
            string method = "client_error";
            long time = NowTime();
            // The signature is the MD5 of the method name, the log text, the timestamp and a
            // constant suffix, joined in that order. The receiving side must use the same order to
            // check it.
            string sign = GetMD5(string.Format("{0}{1}{2}{3}", method, strLog, time, "YOUR_SIGN_KEY"));


             
            string url = ClientErrorUploadURL;
            if(OS=="WindowsPlayer" || OS=="WindowsEditor" )
                url = ClientErrorUploadURLTEST;

            Dictionary<string, string> postDic = new Dictionary<string, string>();
            postDic.Add("method", method);
            postDic.Add("time", time.ToString());
            postDic.Add("sign", sign);
            postDic.Add("roleId", roleId.ToString());
            postDic.Add("roleName", roleName);
            postDic.Add("accname", accname);
            postDic.Add("lv", lv.ToString());
            postDic.Add("platform", ChannelFlag);
            postDic.Add("serverNum", serverNum.ToString());
            postDic.Add("version", Version);
            postDic.Add("sys", OS);
            postDic.Add("strLog", strLog);
            postDic.Add("strTrace", strTrace);
            postDic.Add("typeLog", "Error");
            Post(url, postDic);
        }


        public static void Post(string url, Dictionary<string, string> dic)
        {
            UpdateManager.Instance.StartCoroutine(YieldPost(url, dic));
        }
        /// <summary>
        /// Copies every pair into the form, then empties the caller's dictionary, so a dictionary
        /// passed to Post cannot be reused. The request is disposed once it finishes, whether it
        /// succeeded or not, and the result is never read.
        /// </summary>
        private static IEnumerator YieldPost(string url, Dictionary<string, string> dic)
        {
            var form = new WWWForm();
            var it = dic.GetEnumerator();
            while (it.MoveNext())
            {
                form.AddField(it.Current.Key, it.Current.Value);
            }
            dic.Clear();
            WWW w = new WWW(url, form);
            yield return w;
            w.Dispose();
        }


        /// <summary>
        /// Counts the seconds from 1970-01-01, converted to local time, up to the current local
        /// time, and drops the fraction.
        /// </summary>
        private long NowTime()
        {
            DateTime dt = System.TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            DateTime now = DateTime.Now;
            double nowTime = 0;
            nowTime = (now - dt).TotalSeconds;
            return (long)(nowTime);
        }

        private string GetMD5(string str1)
        {
            MD5 md5 = MD5.Create();
            byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(str1));
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // The "x2" format pads every byte to two digits, so the signature is always 32
                // lowercase hex characters.
                sb.Append(hash[i].ToString("x2"));
            }

            return sb.ToString();

        }
          
    }

}

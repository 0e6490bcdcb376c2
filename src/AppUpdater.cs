/*
 * Compares a server JSON manifest with a local one to pick the files that need updating, and
 * downloads the server manifest into a local folder. CheckForUpdate reads both files and, only
 * when their Application.Version strings differ, filters the server "Files" array by the local
 * CurrentUser. DownAutoUpdateFile fetches UpdaterUrl into app.json. The dispose members release a
 * Component and close a native handle, with a flag that makes later calls do nothing.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System.Windows.Forms;

namespace AutoUpdate
{
    public class AppUpdater : IDisposable
    {

        private string _updaterUrl;

        public string UpdaterUrl
        {
            get { return _updaterUrl; }
            set { _updaterUrl = value; }
        }

        private IntPtr handle = new IntPtr();

        [DllImport("Kernel32", EntryPoint = "CloseHandle")]
        private static extern bool CloseHandle(IntPtr handle);

        private bool disposed = false;
        private Component component = new Component();
        public AppUpdater()
        {
            //此类为了实现IDispose接口

        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// A true argument also disposes the managed component; the finalizer passes false, so only
        /// the handle is closed.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    component.Dispose();
                }
                CloseHandle(handle);
                handle = IntPtr.Zero;
            }
            disposed = true;
        }
        ~AppUpdater()
        {
            Dispose(false);
        }
        
       
        /// <summary>
        /// Returns -1 if either file is missing, otherwise the count added. Keys run 0..count-1,
        /// and each value is a string[3] holding name and Ver, with index 2 left null. Example:
        /// versions "1.0" and "1.1", CurrentUser "u2", and UpdateUser values "-1", "u1,u2", "u3"
        /// give two entries and return 2.
        /// </summary>
        public int CheckForUpdate(string serverJsonFile, string localJsonFile, out Hashtable updateFileList)
        {
            updateFileList = new Hashtable();
            if (!File.Exists(serverJsonFile) || !File.Exists(localJsonFile))
            {
                return -1;
            }

            // Carriage returns and tabs are stripped before parsing. Versions are compared as
            // plain strings, so "1.0" and "1.00" count as different.
            JObject serverdata = JObject.Parse(File.ReadAllText(serverJsonFile, Encoding.UTF8).Replace("\r", "").Replace("\t", ""));
            JObject clientdata = JObject.Parse(File.ReadAllText(localJsonFile, Encoding.UTF8).Replace("\r", "").Replace("\t", ""));
            JArray serverfileArray = JArray.Parse(serverdata["Files"].ToString());
            string nowUser= clientdata["CurrentUser"].ToString();

            //比较总版本是否一致
            int addNum = 0;
            if (!serverdata["Application"]["Version"].ToString().Equals(clientdata["Application"]["Version"].ToString()))
            {
                foreach (var child in serverfileArray)
                {
                    string[] files = new string[3];
                    files[0] = child["name"].ToString();
                    files[1] = child["Ver"].ToString();
                    string files_user = child["UpdateUser"].ToString();
                    // Contains is a substring test. An empty CurrentUser takes every file.
                    if ((files_user.Equals("-1")|| (files_user.Contains(nowUser) && !nowUser.Equals(""))) || nowUser.Equals(""))
                    {
                        updateFileList.Add(addNum, files);
                        addNum++;
                    }
                }

            }
            return addNum;
        }

        //下载配置文件
        public void DownAutoUpdateFile(string downpath)
        {
            //如果文件夹不存在，则创建文件夹
            if (!Directory.Exists(downpath)) Directory.CreateDirectory(downpath);
            //配置文件存放路径
            string jsonfile = downpath + @"app.json";

            try
            {
                //测试文件判断是否存在
                WebRequest webReq = WebRequest.Create(UpdaterUrl);
                WebResponse webRes = webReq.GetResponse();
                // The download runs only when the server reports a positive length, so an unknown
                // length (-1) skips it.
                if(webRes.ContentLength>0)
                {
                    // Every exception is swallowed, so the caller cannot tell whether app.json was
                    // written.
                    try
                    {
                        WebClient client = new WebClient();
                        client.DownloadFile(UpdaterUrl, jsonfile);
                    }
                    catch
                    {
                        return;
                    }
                }
                
            }
            catch (System.Exception)
            {
                
            }
        }
    }
}

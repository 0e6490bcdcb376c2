/*
 * xUnit tests for AppUpdater, each working in a temporary folder unique to its test instance. One
 * test serves a fixed manifest from a local HttpListener and checks the saved copy, then checks
 * that a download from the stopped server leaves no file and throws nothing. Another writes one
 * server manifest and several local manifests to check which files CheckForUpdate lists by user
 * and version. The last only runs Dispose and the finalizer.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace AutoUpdate.Tests
{
    public class AppUpdaterTests
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";

        [Fact]
        public void DownAutoUpdateFileSavesTheServersManifest()
        {
            byte[] manifest = { 123, 125 };
            // Port 0 lets the OS pick a free port; the listener is stopped at once so HttpListener
            // can take that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            using (HttpListener server = new HttpListener())
            {
                server.Prefixes.Add(url);
                server.Start();
                new Thread(() =>
                {
                    try
                    {
                        // Every request gets the same bytes until the listener is disposed, when
                        // GetContext throws and the catch ends the thread.
                        while (true)
                        {
                            HttpListenerResponse response = server.GetContext().Response;
                            response.ContentLength64 = manifest.Length;
                            response.OutputStream.Write(manifest, 0, manifest.Length);
                            response.Close();
                        }
                    }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
                Download(url + "app.json", folder);
            }
            Assert.Equal(manifest, File.ReadAllBytes(folder + "app.json"));
            //服务器已关闭：不留文件，不抛异常
            Download(url + "app.json", folder + "down/");
            Assert.False(File.Exists(folder + "down/app.json"));
        }

        [Fact]
        public void CheckForUpdateListsTheFilesForTheCurrentUser()
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(folder + "server.json", "{'Application':{'Version':'2'},'Files':[{'name':'all.dll','Ver':'2','UpdateUser':'-1'},"
                + "{'name':'ann.dll','Ver':'3','UpdateUser':'ann,bob'},{'name':'cid.dll','Ver':'4','UpdateUser':'cid'}]}");
            // With local version 1, user ann gets all.dll (UpdateUser -1) and ann.dll (in ann,bob)
            // but not cid.dll; an empty user gets all three; local version 2 gets none.
            Assert.Equal("all.dll 2,ann.dll 3", Check("1", "ann", 2));
            Assert.Equal("all.dll 2,ann.dll 3,cid.dll 4", Check("1", "", 3));
            Assert.Equal("", Check("2", "ann", 0));
            File.Delete(folder + "server.json");
            // A missing server manifest gives -1 and an empty list.
            Assert.Equal("", Check("1", "ann", -1));
        }

        [Fact]
        public void DisposeAndFinalizerReleaseTheUpdater()
        {
            new AppUpdater().Dispose();
            // Finalize is protected, so reflection calls it directly on a fresh instance.
            typeof(AppUpdater).GetMethod("Finalize", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new AppUpdater(), null);
        }

        private static void Download(string url, string downpath)
        {
            using (AppUpdater updater = new AppUpdater())
            {
                updater.UpdaterUrl = url;
                updater.DownAutoUpdateFile(downpath);
            }
        }

        private string Check(string version, string user, int expected)
        {
            File.WriteAllText(folder + "local.json", "{'Application':{'Version':'" + version + "'},'CurrentUser':'" + user + "'}");
            Hashtable list;
            using (AppUpdater updater = new AppUpdater())
            {
                Assert.Equal(expected, updater.CheckForUpdate(folder + "server.json", folder + "local.json", out list));
            }
            return string.Join(",", Enumerable.Range(0, list.Count).Select(i => (string[])list[i]).Select(f => f[0] + " " + f[1]));
        }
    }
}

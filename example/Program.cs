/*
 * Command-line example that points an AppUpdater at the URL in args[0], downloads into folder
 * args[1], compares that manifest with the local JSON in args[2], then prints the count and each
 * listed file.
 */
using System;
using System.Collections;

namespace AutoUpdate
{
    //用法: Example.exe URL FOLDER/ LOCALJSON
    class Program
    {
        static void Main(string[] args)
        {
            using (AppUpdater updater = new AppUpdater())
            {
                updater.UpdaterUrl = args[0];
                updater.DownAutoUpdateFile(args[1]);
                Hashtable list;
                // The folder is joined by plain concatenation, so it needs a trailing separator.
                int count = updater.CheckForUpdate(args[1] + "app.json", args[2], out list);
                Console.WriteLine(count);
                for (int i = 0; i < list.Count; i++)
                {
                    string[] file = (string[])list[i];
                    Console.WriteLine(file[0] + " " + file[1]);
                }
            }
        }
    }
}

// Stand-in for the server's /api/activescreen/ endpoints that i21Launcher calls; not the real server.
// Keeps in memory, with no sign-in check and nothing on disk, the open screens (one per machine name
// and process id) and the last thin client version and direct printing conflict of each user.
// Run: mono ActiveScreenServer.exe http://127.0.0.1:PORT/
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using i21Launcher;

namespace ActiveScreenServer
{
    class Program
    {
        static readonly Dictionary<string, ActiveScreen> screens = new Dictionary<string, ActiveScreen>();
        static readonly Dictionary<string, string> versions = new Dictionary<string, string>();
        static readonly Dictionary<string, string> conflicts = new Dictionary<string, string>();

        static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("listening on " + args[0]);
            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                string name = request.Url.AbsolutePath.StartsWith("/api/activescreen/") ? request.Url.AbsolutePath.Substring(18) : "";
                context.Response.StatusCode = Handle(request.HttpMethod + " " + name, request) ? 200 : 404;
                Console.WriteLine("{0} {1} {2}: {3}", request.HttpMethod, request.Url.AbsolutePath, context.Response.StatusCode, Held());
                context.Response.Close();
            }
        }

        static bool Handle(string call, HttpListenerRequest request)
        {
            switch (call)
            {
                case "POST postactivescreens":
                    foreach (var screen in Read<List<ActiveScreen>>(request)) screens[Key(screen.strMachineName, screen.intProcessId)] = screen;
                    return true;
                case "DELETE deleteactivescreens":
                    foreach (var screen in Read<List<ActiveScreen>>(request)) screens.Remove(Key(screen.strMachineName, screen.intProcessId));
                    return true;
                case "POST removeinactivescreen":
                    var inactive = Read<ActiveScreen>(request);
                    screens.Remove(Key(inactive.strMachineName, inactive.intProcessId));
                    return true;
                case "POST cleanupactivescreens":
                    var cleanup = Read<ActiveScreen>(request);
                    foreach (string id in cleanup.strProcessName.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                        screens.Remove(Key(cleanup.strMachineName, id));
                    return true;
                case "POST getthinclientversion":
                    var version = Read<ActiveScreen>(request);
                    versions[version.strUserName] = "acuthin " + version.strMacAddress + ", launcher " + version.strMachineName;
                    return true;
                case "POST DirectPrintConflict":
                    var conflict = Read<ActiveScreen>(request);
                    conflicts[conflict.strUserName] = "direct printing " + conflict.strMenuName + ", launcher " + conflict.strProcessName;
                    return true;
            }
            return false;
        }

        static T Read<T>(HttpListenerRequest request)
        {
            return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(request.InputStream);
        }

        static string Key(string machineName, object processId)
        {
            return machineName + "/" + processId;
        }

        static string Held()
        {
            return "screens [" + string.Join("; ", screens.Select(s => s.Key + " " + s.Value.strStatus + " user " + s.Value.strUserName + " menu " + s.Value.strMenuName + " mac " + s.Value.strMacAddress))
                + "] versions [" + string.Join("; ", versions.Select(v => v.Key + ": " + v.Value))
                + "] conflicts [" + string.Join("; ", conflicts.Select(c => c.Key + ": " + c.Value)) + "]";
        }
    }
}

/*
 * Starts, activates or kills a client program and reports each change to a web API under
 * {server}/api/activescreen/. Execute dispatches on ActiveScreen.strStatus. The shared
 * ActiveScreen object is both the input and the request body, so each method overwrites some of
 * its fields before serializing it with DataContractJsonSerializer. Every request takes its
 * Authorization header from strToken and derives strUserName from that same token. Several paths
 * end the whole process with Environment.Exit, including the exit handler of a started program.
 */
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Runtime.InteropServices;
using System.Text;


namespace i21Launcher
{
    public class ActiveScreenManager
    {
        public ActiveScreenManager()
        {
            ActiveScreen = new ActiveScreen();
        }
        public string ServerUrl { get; set; }
        public ActiveScreen ActiveScreen { get; set; }
        // Set when a web page named the program through the custom URL: the program must then be inside this folder.
        public string ProgramFolder { get; set; }

        /// <summary>
        /// Any status other than the four listed does nothing.
        /// </summary>
        public void Execute()
        {
            switch (ActiveScreen.strStatus)
            {
                case "Open":
                    OpenScreen();
                    break;
                case "Activate":
                    ActivateScreen();
                    break;
                case "Close":
                    CloseScreen();
                    break;
                case "OpenWindowsApp":
                    OpenScreen(false);
                    break;
            }
        }

        /// <summary>
        /// Runs once the started program ends. The status must become "Close" before UpdateServer
        /// runs, so that CreateWebRequest picks the DELETE endpoint; then the launcher itself
        /// exits.
        /// </summary>
        void OnProcessExited(object sender, EventArgs e)
        {
            ActiveScreen.strStatus = "Close";
            UpdateServer();
            System.Environment.Exit(0);
        }

        [DllImport("user32.dll")]
        private static extern int SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32")]
        private static extern int IsIconic(IntPtr hwnd);
        [DllImport("user32")]
        private static extern int OpenIcon(IntPtr hwnd);

        /// <summary>
        /// isOrigin is false for "OpenWindowsApp", which skips the server post at start. The Exited
        /// handler still sends a Close update when the program ends, and UpdateServer catches any
        /// request error. Any failure to start ends the launcher without a message.
        /// </summary>
        public void OpenScreen(Boolean isOrigin= true)
        {
            try
            {
                System.Diagnostics.Process p = new System.Diagnostics.Process();

                p.StartInfo.FileName = ActiveScreen.strProcessName;
                if (ProgramFolder != null)
                {
                    // GetFullPath resolves segments such as ".." first, so the prefix test runs on
                    // the final path. A name that leads outside ProgramFolder ends the launcher
                    // before anything starts.
                    p.StartInfo.FileName = Path.GetFullPath(Path.Combine(ProgramFolder, ActiveScreen.strProcessName));
                    if (!p.StartInfo.FileName.StartsWith(ProgramFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        Environment.Exit(0);
                    }
                }
                // "$$" stands for a double quote in the passed parameters, e.g. $$C:\My Files$$
                // becomes "C:\My Files".
                p.StartInfo.Arguments = ActiveScreen.strParameters.Replace("$$", "\"");
                // Must be set before Start, or the Exited event is not raised.
                p.EnableRaisingEvents = true;
                p.Exited += new EventHandler(OnProcessExited);
                if (p.Start())
                {
                    
                    // Recorded before the server post so the registered screen carries the real
                    // process id.
                    ActiveScreen.intProcessId = p.Id;
                    // Waits up to one second for the program to reach an idle message loop before
                    // registering it; the result is ignored.
                    p.WaitForInputIdle(1000);
                    if (isOrigin)
                    {
                        UpdateServer();
                    }
                    // Blocks until the program ends; the Exited handler then updates the server
                    // and exits.
                    p.WaitForExit();
                    
                } else
                {
                    Environment.Exit(0);
                }
            } catch (Exception ex)
            {
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// If the process is gone, asks the server to drop its screen record. The finally block
        /// ends the launcher in every case, including after a successful activation or a failed
        /// request.
        /// </summary>
        public void ActivateScreen()
        {
            try
            {
                // This will set focus on window. But it's not topmost
                Interaction.AppActivate(ActiveScreen.intProcessId);
            }
            catch (Exception e)
            {
                // Matches on the message text rather than the exception type, so only these
                // wordings trigger the removal request.
                if (e.Message.Contains("was not found") || e.Message.Contains("Can't find process"))
                {
                    var httpWebRequest = (HttpWebRequest)WebRequest.Create(string.Format("{0}/api/activescreen/{1}", ServerUrl, "removeinactivescreen"));
                    httpWebRequest.Method = "POST";
                    httpWebRequest.Headers[HttpRequestHeader.Authorization] = ActiveScreen.strToken;
                    httpWebRequest.ContentType = "application/json; charset=utf-8";

                    // The token is "Basic " plus Base64 of user:password; e.g. Base64 of "user:pw"
                    // decodes and splits to the user name "user".
                    byte[] user = Convert.FromBase64String(ActiveScreen.strToken.Replace("Basic ", ""));
                    string[] crendetials = Encoding.Default.GetString(user).Split(':');
                    ActiveScreen.strUserName = crendetials[0];
                    ActiveScreen.strMacAddress = Methods.GetMacAddress();
                    ActiveScreen.strMachineName = Environment.MachineName;

                    var serializer = new DataContractJsonSerializer(ActiveScreen.GetType());
                    var stream1 = new MemoryStream();
                    // Sends the single object, not the list that UpdateServer sends.
                    serializer.WriteObject(stream1, ActiveScreen);
                    string input = Encoding.UTF8.GetString(stream1.ToArray());

                    StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream());

                    streamWriter.Write(input);
                    streamWriter.Close();

                    // The response is only opened and disposed; GetResponse throws WebException on
                    // an error status, and the finally block still exits.
                    using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                    {
                    }
                }
            }
            finally
            {
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// GetProcessById throws when no process has that id. That and any Kill failure are
        /// swallowed, so closing an already-ended screen does nothing.
        /// </summary>
        public void CloseScreen()
        {
            try
            {
                using (Process p = Process.GetProcessById(ActiveScreen.intProcessId))
                {
                    if (p != null)
                    {
                        p.Kill();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Registers or removes the current screen, depending on the status read by
        /// CreateWebRequest. Errors, including a malformed token, are written to the console and
        /// not rethrown.
        /// </summary>
        public void UpdateServer()
        {
            try
            {
                var httpWebRequest = CreateWebRequest();
                byte[] user = Convert.FromBase64String(ActiveScreen.strToken.Replace("Basic ", ""));
                string[] crendetials = Encoding.Default.GetString(user).Split(':');
                ActiveScreen.strUserName = crendetials[0];

                // This endpoint receives a one-element JSON array, unlike the other requests,
                // which send a bare object.
                List<ActiveScreen> screens = new List<ActiveScreen>();
                screens.Add(ActiveScreen);
                var serializer = new DataContractJsonSerializer(typeof(List<ActiveScreen>));

                var stream1 = new MemoryStream();
                serializer.WriteObject(stream1, screens);
                string input = Encoding.UTF8.GetString(stream1.ToArray());

                StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream());

                streamWriter.Write(input);
                streamWriter.Close();

                using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                }
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine("error: " + ex.Message);
            }
        }

        /// <summary>
        /// Only "Open" maps to POST postactivescreens; every other status, such as "Close" or
        /// "Activate", maps to DELETE deleteactivescreens.
        /// </summary>
        public HttpWebRequest CreateWebRequest()
        {
            string url = ActiveScreen.strStatus == "Open" ? "postactivescreens" : "deleteactivescreens";
            string method = ActiveScreen.strStatus == "Open" ? "POST" : "DELETE";

            var httpWebRequest = (HttpWebRequest)WebRequest.Create(string.Format("{0}/api/activescreen/{1}", ServerUrl, url));
            httpWebRequest.Method = method;
            httpWebRequest.Headers[HttpRequestHeader.Authorization] = ActiveScreen.strToken;
            httpWebRequest.ContentType = "application/json; charset=utf-8";

            return httpWebRequest;
        }

        /// <summary>
        /// Reports the installed acuthin.exe version and this launcher's version to
        /// getthinclientversion. The file is read before the try block, so a missing acuthin.exe
        /// throws to the caller.
        /// </summary>
        public void GetAcuVersion(string serverURL)
        {
            FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(AppDomain.CurrentDomain.BaseDirectory + "\\acuthin.exe");
            // Keeps only the product major.minor.build, e.g. 10.3.1; the private part is dropped.
            string acuVersion = string.Format("{0}.{1}.{2}", fileInfo.ProductMajorPart.ToString(), fileInfo.ProductMinorPart.ToString(), fileInfo.ProductBuildPart.ToString());
            string thinclientVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            try
            {
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(string.Format("{0}/api/activescreen/{1}", serverURL, "getthinclientversion"));
                httpWebRequest.Method = "POST";
                httpWebRequest.Headers[HttpRequestHeader.Authorization] = ActiveScreen.strToken;
                httpWebRequest.ContentType = "application/json; charset=utf-8";

                byte[] user = Convert.FromBase64String(ActiveScreen.strToken.Replace("Basic ", ""));
                string[] crendetials = Encoding.Default.GetString(user).Split(':');
                ActiveScreen.strUserName = crendetials[0];
                // The two version strings travel in the MAC address and machine name fields of the
                // shared object.
                ActiveScreen.strMacAddress = acuVersion;
                ActiveScreen.strMachineName = thinclientVersion;

                var serializer = new DataContractJsonSerializer(ActiveScreen.GetType());
                var stream1 = new MemoryStream();
                serializer.WriteObject(stream1, ActiveScreen);
                string input = Encoding.UTF8.GetString(stream1.ToArray());

                StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream());

                streamWriter.Write(input);
                streamWriter.Close();

                using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds a semicolon-terminated list of process ids for the server to clear, then posts it
        /// to cleanupactivescreens. int.Parse runs outside the try, so a non-numeric id throws to
        /// the caller.
        /// </summary>
        public void CleanUpActiveScreens(string serverURL, string[] processIds)
        {
            string pidToUpdate = "";
            foreach (string item in processIds)
            {
                int processId = int.Parse(item);

                try
                {
                    using (Process p = Process.GetProcessById(processId))
                    {
                        // A live process is listed only when its name is not acuthin; a running
                        // acuthin keeps its record.
                        if (p != null && p.ProcessName != "acuthin")
                        {
                            pidToUpdate += processId.ToString() + ";";
                        }
                    }
                }
                catch(Exception e)
                {
                    // A lookup that fails because the process no longer exists also lists the id;
                    // other errors leave it out.
                    if(e.Message.ToLower().Contains("is not running") || e.Message.ToLower().Contains("can't find process"))
                    {
                        pidToUpdate += processId.ToString() + ";";
                    }
                }
            }

            try
            {
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(string.Format("{0}/api/activescreen/{1}", serverURL, "cleanupactivescreens"));
                httpWebRequest.Method = "POST";
                httpWebRequest.Headers[HttpRequestHeader.Authorization] = ActiveScreen.strToken;
                httpWebRequest.ContentType = "application/json; charset=utf-8";

                byte[] user = Convert.FromBase64String(ActiveScreen.strToken.Replace("Basic ", ""));
                string[] crendetials = Encoding.Default.GetString(user).Split(':');

                ActiveScreen.strUserName = crendetials[0];
                ActiveScreen.strMacAddress = Methods.GetMacAddress();
                ActiveScreen.strMachineName = Environment.MachineName;
                // e.g. ids 12 and 34, both listed, give "12;34;" here.
                ActiveScreen.strProcessName = pidToUpdate;

                var serializer = new DataContractJsonSerializer(ActiveScreen.GetType());

                var stream1 = new MemoryStream();
                serializer.WriteObject(stream1, ActiveScreen);
                string input = Encoding.UTF8.GetString(stream1.ToArray());

                StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream());

                streamWriter.Write(input);
                streamWriter.Close();

                using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                }
            }
            catch { }
        }
        public void CheckDirectPrint(string serverURL)
        {
            string directprintLoc = AppDomain.CurrentDomain.BaseDirectory + "\\Reports\\i21DirectPrinting.exe";
            string directVer;
            string thinVer = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            if (System.IO.File.Exists(directprintLoc))
            {
                directVer = FileVersionInfo.GetVersionInfo(directprintLoc).FileVersion;
            }
            else
            {
                directVer = "0.0.0.0";
            }
            
            if(directVer != thinVer)
            {
                try
                {
                    var httpWebRequest = (HttpWebRequest)WebRequest.Create(string.Format("{0}/api/activescreen/{1}", serverURL, "DirectPrintConflict"));
                    httpWebRequest.Method = "POST";
                    httpWebRequest.Headers[HttpRequestHeader.Authorization] = ActiveScreen.strToken;
                    httpWebRequest.ContentType = "application/json; charset=utf-8";

                    byte[] user = Convert.FromBase64String(ActiveScreen.strToken.Replace("Basic ", ""));
                    string[] crendetials = Encoding.Default.GetString(user).Split(':');

                    ActiveScreen.strUserName = crendetials[0];
                    ActiveScreen.strMacAddress = Methods.GetMacAddress();
                    ActiveScreen.strMachineName = Environment.MachineName;
                    // The found version goes in strMenuName and this launcher's version in
                    // strProcessName.
                    ActiveScreen.strMenuName = directVer;
                    ActiveScreen.strProcessName = thinVer;

                    var serializer = new DataContractJsonSerializer(ActiveScreen.GetType());

                    var stream1 = new MemoryStream();
                    serializer.WriteObject(stream1, ActiveScreen);
                    string input = Encoding.UTF8.GetString(stream1.ToArray());

                    StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream());

                    streamWriter.Write(input);
                    streamWriter.Close();

                    using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                    {
                    }
                }
                catch { }
            }
        }
    }
}

/*
 * Entry point that turns command-line or custom-URL arguments into ActiveScreenManager calls. A
 * single argument is split into pieces on a separator, and ProgramFolder is set so that launched
 * programs must sit under the launcher's folder. The first piece then selects a command:
 * cleanupactivescreens, srprinting, getacuversion, checkdirectprint or launchapp. Otherwise six or
 * more arguments describe screens to open, activate or close. Exceptions that reach Main are
 * written to the event log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace i21Launcher
{
    class Program
    {
        private static ManualResetEvent _resetEvent = new ManualResetEvent(false);
        static void Main(string[] args)
        {
            // Captured before args is replaced by its split pieces, because afterwards the length
            // no longer shows how the launcher was called.
            string programFolder = args.Length == 1 ? AppDomain.CurrentDomain.BaseDirectory : null;
            if (args.Length == 1)
            {
                // Accepts the separator in either of its two spellings; empty fields are dropped,
                // so later values move to lower indexes.
                if (args[0].IndexOf("%7C%5E%7C") > -1)
                {
                    args = args[0].Split(new string[] { "%7C%5E%7C" }, StringSplitOptions.RemoveEmptyEntries);
                }
                else if (args[0].IndexOf("|^|") > -1)
                {
                    args = args[0].Split(new string[] { "|^|" }, StringSplitOptions.RemoveEmptyEntries);
                }

                for(int i = 0; i<args.Length; i++)
                {
                    // Turns %5C back into backslashes in every piece so paths arrive intact.
                    args[i] = Methods.NormalizePath(args[i]);
                }
            }
            try
            {
                // act as a Custom Url Launcher and get i21 protocol.
                string serverURL = "";
                if(args.Length > 0)
                {
                    if (args[0].ToLower().StartsWith("i21launcher:"))
                    {
                        // Removes the 12-character "i21launcher:" prefix, matched
                        // case-insensitively.
                        args[0] = args[0].Remove(0, 12);
                    }
                }

                if(args.Length > 3)
                {
                    if (args[0].ToLower() == "cleanupactivescreens")
                    {
                        // Expects the command, the server URL, the token and then a
                        // semicolon-separated id list.
                        ActiveScreenManager manager = new ActiveScreenManager() { ActiveScreen = new ActiveScreen() { strToken = args.Length > 2 ? args[2] : "" } };
                        if (args[3] != null)
                        {
                            string[] processIds = args[3].Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                            manager.CleanUpActiveScreens(args[1], processIds);
                        }

                        return;
                    }
                    if (args[0].Trim().ToLower() == "srprinting")
                    {
                        string status = "OpenWindowsApp";
                        string scrollFrom = args.Length > 1 ? args[2] : "";
                        string screenTitle = args.Length > 2 ? args[3] : "";

                        // Starts args[1] as a Windows app, with the next two fields joined by a
                        // space as its arguments; no server post is made at start.
                        ActiveScreenManager manager = new ActiveScreenManager() { ActiveScreen = new ActiveScreen() { strProcessName = args.Length > 0 ? Methods.CleanWebParam(args[1]) : "", strParameters = scrollFrom + " " + screenTitle, strStatus = status }, ProgramFolder = programFolder };
                        manager.Execute();
                        return;
                    }
                    
                    // With four or more arguments and no command, the fourth is the server URL; it
                    // is used below only when there are six or more.
                    serverURL = args[3];
                }
                else if(args.Length > 1)
                {
                    if (args[0].ToLower() == "getacuversion")
                    {
                        ActiveScreenManager manager = new ActiveScreenManager() { ActiveScreen = new ActiveScreen() { strToken = args.Length > 2 ? args[2] : "" } };
                        manager.GetAcuVersion(args[1]);
                        return;
                    }
                    if (args[0].ToLower() == "checkdirectprint")
                    {
                        ActiveScreenManager manager = new ActiveScreenManager() { ActiveScreen = new ActiveScreen() { strToken = args.Length > 2 ? args[2] : "" } };
                        manager.CheckDirectPrint(args[1]);
                        return;
                    }
                    if (args[0].ToLower() == "launchapp")
                    {
                        string status = "OpenWindowsApp";
                        ActiveScreenManager manager = new ActiveScreenManager() { ActiveScreen = new ActiveScreen() { strProcessName = args.Length > 0 ? Methods.CleanWebParam(args[1]) : "", strParameters = args.Length > 2 ? Methods.CleanWebParam(args[2]) : "", strStatus = status }, ProgramFolder = programFolder };
                        manager.Execute();
                        return;
                    }
                }

                if (args.Length > 5)
                {
                    string[] processIds = args[5].Split(',');
                    int processId = 0;
                    // One id "0" opens a new screen, one other id activates that process, and
                    // several ids close each one, e.g. "0" gives Open, "4120" gives Activate and
                    // "4120,5300" gives Close twice.
                    string status = processIds.Length > 1 ? "Close" : (processIds[0] == "0" ? "Open" : "Activate");

                    foreach (string item in processIds)
                    {
                        // A value that fails to parse leaves processId at 0.
                        int.TryParse(item, out processId);

                        // Fields map as args[0] program, args[1] parameters, args[2] menu name and
                        // args[4] token.
                        ActiveScreenManager manager = new ActiveScreenManager()
                        {
                            ActiveScreen = new ActiveScreen()
                            {
                                strMacAddress = Methods.GetMacAddress(),
                                strMachineName = Environment.MachineName,
                                strProcessName = args.Length > 0 ? Methods.CleanWebParam(args[0]) : "",
                                strMenuName = args.Length > 2 ? Methods.CleanWebParam(args[2]) : "",
                                strParameters = args.Length > 1 ? Methods.CleanWebParam(args[1]) : "",
                                strToken = args.Length > 3 ? Methods.CleanWebParam(args[4]) : "",
                                intProcessId = processId,
                                strStatus = status
                            },
                            ServerUrl = serverURL,
                            ProgramFolder = programFolder
                        };

                        // For Open this blocks until the started program exits; for Activate the
                        // process ends inside Execute.
                        manager.Execute();

                    }

                    // Close requests end here once every listed process has been handled.
                    if (status == "Close")
                    {
                        System.Environment.Exit(0);
                    }
                     
                    // Nothing in this class signals the event, so this blocks until
                    // Environment.Exit is called, for example by the manager's exit handler.
                    _resetEvent.WaitOne();
                }
            }
            catch (Exception e)
            {
                //write to event log
                EventLog.WriteEntry("i21Launcher", e.Message);
            }
        }

        
    }
}

/*
 * Tests run the launcher as a separate process and judge its effect only through the lines the
 * ActiveScreenServer.exe program prints. The constructor picks a free loopback port, starts that
 * server on it and waits for its listening line. The server's output is gathered into lines, which
 * WaitFor polls, newest match first. Held sends one extra request so that the line printed for it
 * shows the state after every earlier request. Dispose kills each started process still running,
 * including the sleep processes that tests open as screens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace i21Launcher.Tests
{
    // Each test runs the built i21Launcher.exe under Mono, as a user does, against the server stand-in.
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// Run and Launch use the launcher in this folder unless given another one; CopyOfLauncher
        /// makes a folder holding the launcher alone.
        /// </summary>
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The held lines the tests expect name alice as the user, so that is the user name the
        /// launcher sends for this header value.
        /// </summary>
        static readonly string Token = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("alice:secret"));
        /// <summary>
        /// Every process from Start goes here so that Dispose can kill the ones left running.
        /// </summary>
        readonly List<Process> started = new List<Process>();
        /// <summary>
        /// Filled on the server's output thread and read by WaitFor, so both sides lock it.
        /// </summary>
        readonly List<string> lines = new List<string>();
        readonly string url;
        readonly string serverAndToken;
        /// <summary>
        /// Numbers the probe paths so that each Held call waits for its own line, never an older
        /// probe's.
        /// </summary>
        int probes;

        public LauncherTests()
        {
            // Port 0 lets the system choose a free port, which is released again at once so that
            // the server can bind it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // The quotes keep the token's inner space inside a single launcher argument.
            serverAndToken = url + " \"" + Token + "\"";
            // Only the server's output is redirected, because only its lines are read.
            var server = Start("mono", Path.Combine(Bin, "ActiveScreenServer.exe") + " " + url + "/", true);
            server.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            server.BeginOutputReadLine();
            WaitFor("listening");
        }

        public void Dispose()
        {
            foreach (var p in started.Where(p => !p.HasExited)) p.Kill();
        }

        Process Start(string file, string arguments, bool redirect = false, string eventLog = null)
        {
            // UseShellExecute must be false for output redirection and for the environment
            // variables below to take effect.
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = redirect };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Mono's local event log writes its entries as files under this folder, which the
            // getacuversion test then searches.
            if (eventLog != null) info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + eventLog;
            var p = Process.Start(info);
            started.Add(p);
            return p;
        }

        Process Launch(string arguments, string dir = null, string eventLog = null)
        {
            return Start("mono", Path.Combine(dir ?? Bin, "i21Launcher.exe") + " " + arguments, false, eventLog);
        }

        int Run(string arguments, string dir = null, string eventLog = null)
        {
            var p = Launch(arguments, dir, eventLog);
            // The 30 second limit makes a launcher that hangs fail the test instead of blocking
            // it.
            Assert.True(p.WaitForExit(30000), "the launcher did not end");
            return p.ExitCode;
        }

        string WaitFor(string text)
        {
            // Checks up to 300 times, sleeping 100 ms after each miss, so it gives up after about
            // 30 seconds.
            for (int i = 0; i < 300; i++, Thread.Sleep(100))
                lock (lines)
                {
                    // The newest matching line is taken, so repeated waits on the same request
                    // name see its latest state.
                    var line = lines.LastOrDefault(l => l.Contains(text));
                    if (line != null) return line;
                }
            throw new TimeoutException("the server printed no line with " + text);
        }

        // What the server holds once it has handled every request sent before this one.
        string Held()
        {
            // The path lies outside /api/activescreen/, so the server answers 404 but still prints
            // the path and its held state.
            string probe = "/probe" + ++probes;
            // WebClient throws on the 404, which is expected here.
            try { new WebClient().DownloadString(url + probe); } catch (WebException) { }
            // The server handles one request at a time, in order, so the line naming this probe
            // comes after every earlier request.
            return WaitFor(probe);
        }

        void Seed(params int[] ids)
        {
            // Builds a JSON array of Open screens on this machine, which the server stores under
            // the key machine name/id.
            string screens = string.Join(",", ids.Select(id => "{\"intProcessId\":" + id + ",\"strMachineName\":\"" + Environment.MachineName + "\",\"strStatus\":\"Open\"}"));
            new WebClient().UploadString(url + "/api/activescreen/postactivescreens", "[" + screens + "]");
        }

        static string Screen(int id)
        {
            // The trailing space stops a prefix match: Screen(12) is "host/12 ", which is not
            // found in "host/123 Open".
            return Environment.MachineName + "/" + id + " ";
        }

        Process Sleep(string program = "/bin/sleep")
        {
            return Start(program, "30");
        }

        /// <summary>
        /// Gives the id of a process that has already exited, to serve as a screen whose program is
        /// gone.
        /// </summary>
        static int EndedId()
        {
            var p = Process.Start(new ProcessStartInfo("/bin/true") { UseShellExecute = false });
            p.WaitForExit();
            return p.Id;
        }

        static string TempDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        static string CopyOfLauncher()
        {
            string dir = TempDir();
            File.Copy(Path.Combine(Bin, "i21Launcher.exe"), Path.Combine(dir, "i21Launcher.exe"));
            return dir;
        }

        void OpensAndClosesScreen(string arguments, string menu, string dir = null)
        {
            var launcher = Launch(arguments, dir);
            // Group 1 captures the process id of the program the launcher opened, taken from the
            // server's line for the posted screen.
            var open = Regex.Match(WaitFor("postactivescreens"), Regex.Escape(Environment.MachineName) + @"/(\d+) Open user alice menu " + Regex.Escape(menu) + " mac ");
            Assert.True(open.Success, "the server holds no open screen with menu " + menu);
            // Ending that program is what should make the launcher delete the screen and exit with
            // 0.
            Process.GetProcessById(int.Parse(open.Groups[1].Value)).Kill();
            Assert.True(launcher.WaitForExit(30000));
            Assert.Equal(0, launcher.ExitCode);
            Assert.Contains("screens []", WaitFor("deleteactivescreens"));
        }

        [Fact]
        public void OpenScreen_PostsTheScreenAndDeletesItWhenTheProgramExits()
        {
            // %20 decodes to a space in the menu name. With 0 as the last argument the launcher
            // opens the program; an id there instead takes the path tested in ActivateScreen.
            OpensAndClosesScreen("/bin/sleep 30 My%20Menu " + serverAndToken + " 0", "My Menu");
        }

        [Fact]
        public void CustomUrl_SplitsTheValuesAndStartsOnlyProgramsInTheLaunchersFolder()
        {
            // %7C%5E%7C is the URL-encoded "|^|" separator. %5C decodes to the backslash in
            // Sales\My Menu.
            string values = string.Join("%7C%5E%7C", "30", "Sales%5CMy%20Menu", url, Token.Replace(" ", "%20"), "0");
            string dir = CopyOfLauncher();
            // A sleep copied beside the launcher copy is what the bare name sleep refers to.
            File.Copy("/bin/sleep", Path.Combine(dir, "sleep"));
            OpensAndClosesScreen("i21launcher:sleep%7C%5E%7C" + values, "Sales\\My Menu", dir);

            // With an absolute program path the launcher still exits with 0, but no screen is
            // held.
            Assert.Equal(0, Run("i21launcher:/bin/sleep%7C%5E%7C" + values, dir));
            Assert.Contains("screens []", Held());
        }

        [Fact]
        public void ActivateScreen_RemovesTheScreenOnlyWhenItsProcessHasEnded()
        {
            var running = Sleep();
            int ended = EndedId();
            Seed(running.Id, ended);

            // The running screen stays held and the ended one is removed, as the asserts below
            // check.
            Assert.Equal(0, Run("x y Menu " + serverAndToken + " " + running.Id));
            Assert.Equal(0, Run("x y Menu " + serverAndToken + " " + ended));

            string held = Held();
            Assert.Contains(Screen(running.Id), held);
            Assert.DoesNotContain(Screen(ended), held);
        }

        [Fact]
        public void CloseScreens_KillsEachProcess()
        {
            var first = Sleep();
            var second = Sleep();
            // The whole custom URL is quoted as one argument. Its last field lists the process
            // ids, separated by commas.
            Assert.Equal(0, Run("\"i21launcher:x|^|y|^|Menu|^|" + url + "|^|" + Token + "|^|" + first.Id + "," + second.Id + "\""));
            Assert.True(first.WaitForExit(5000) && second.WaitForExit(5000));
        }

        [Fact]
        public void CleanUp_SendsEndedAndNonAcuthinProcesses()
        {
            // A copy of sleep named acuthin gives a process with that name.
            string acuthin = Path.Combine(TempDir(), "acuthin");
            File.Copy("/bin/sleep", acuthin);
            var thinClient = Sleep(acuthin);
            var other = Sleep();
            int ended = EndedId();
            Seed(thinClient.Id, other.Id, ended);

            // The trailing ';' is harmless because the server drops empty entries when it splits
            // the list.
            Assert.Equal(0, Run("cleanupactivescreens " + serverAndToken + " \"" + thinClient.Id + ";" + other.Id + ";" + ended + ";\""));

            string held = Held();
            Assert.Contains(Screen(thinClient.Id), held);
            Assert.DoesNotContain(Screen(other.Id), held);
            Assert.DoesNotContain(Screen(ended), held);
        }

        [Fact]
        public void GetAcuVersion_SendsTheThinClientsVersionOrLogsWhyNot()
        {
            string eventLog = TempDir();
            // The copied launcher has no thin client beside it, so no version is held and a log
            // entry names acuthin.exe.
            Assert.Equal(0, Run("getacuversion " + serverAndToken, CopyOfLauncher(), eventLog));
            Assert.Contains("versions []", Held());
            Assert.Contains(Directory.GetFiles(eventLog, "*", SearchOption.AllDirectories), f => File.ReadAllText(f).Contains("acuthin.exe"));

            Assert.Equal(0, Run("getacuversion " + serverAndToken));
            // The server builds this line from strMacAddress and strMachineName, so it checks both
            // versions the launcher sent.
            Assert.Contains("versions [alice: acuthin 10.2.1, launcher 1.0.0.0]", Held());
        }

        [Fact]
        public void CheckDirectPrint_SendsAConflictOnlyWhenTheVersionsDiffer()
        {
            string dir = CopyOfLauncher();
            Directory.CreateDirectory(Path.Combine(dir, "Reports"));
            // Using the launcher itself as the direct printing program gives equal versions, so no
            // conflict is expected.
            File.Copy(Path.Combine(Bin, "i21Launcher.exe"), Path.Combine(dir, "Reports", "i21DirectPrinting.exe"));
            Assert.Equal(0, Run("checkdirectprint " + serverAndToken, dir));
            Assert.Contains("conflicts []", Held());

            Assert.Equal(0, Run("checkdirectprint " + serverAndToken));
            Assert.Contains("conflicts [alice: direct printing 0.0.0.0, launcher 1.0.0.0]", Held());
        }

        [Fact]
        public void LaunchApp_StartsTheProgramWithItsParametersAndWaits()
        {
            string file = Path.Combine(TempDir(), "out");
            // The output a b shows that the whole script reached sh as one -c argument. The sleep
            // 1 before the write means the file exists on return only if the launcher waited.
            Assert.Equal(0, Run("launchapp /bin/sh \"-c%20$$sleep%201;echo%20a%20b%20>" + file + "$$\""));
            Assert.Equal("a b\n", File.ReadAllText(file));

            // A program that does not exist still gives exit code 0.
            Assert.Equal(0, Run("launchapp /no/such/program x"));
        }

        [Fact]
        public void ReportPrinting_StartsTheProgramWithScrollFromAndTitleAndWaits()
        {
            string file = Path.Combine(TempDir(), "out");
            // The script sleeps before writing, so reading the file right after Run checks that
            // the launcher waited for the program.
            Assert.Equal(0, Run("srprinting /bin/sh -c \"\\\"sleep 1;echo Sales Report >" + file + "\\\"\""));
            Assert.Equal("Sales Report\n", File.ReadAllText(file));
        }
    }
}

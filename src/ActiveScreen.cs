/*
 * Holds one launched screen together with its machine, user, token and status; the manager
 * serializes it as JSON for the server.
 */
using System;

namespace i21Launcher
{
    public class ActiveScreen
    {
        public ActiveScreen()
        {
            // Each instance is stamped with its creation time in UTC.
            dtmDate = DateTime.Now.ToUniversalTime();
        }
        public string strProcessName { get; set; }
        public string strMenuName { get; set; }
        public string strMacAddress { get; set; }
        public string strMachineName { get; set; }
        public string strUserName { get; set; }
        public string strToken { get; set; }
        public string strStatus { get; set; }
        public string strParameters { get; set; }
        public int intProcessId { get; set; }
        public DateTime dtmDate { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Starts the built PasswordInputProtection.exe under Mono, fed on standard input as the app
    /// service's stand-in feeds it, with the Mono certificate store of the given HOME.
    /// </summary>
    static class Host
    {
        static readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public static Process Start(string home)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PasswordInputProtection.exe") + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            if (home != null)
            {
                info.EnvironmentVariables["HOME"] = home;
                info.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            }
            return Process.Start(info);
        }

        public static void Send(Process process, object request)
        {
            process.StandardInput.WriteLine(json.Serialize(request));
            process.StandardInput.Flush();
        }

        /// <summary>
        /// Sends the requests, ends the input and returns the answer lines, parsed.
        /// </summary>
        public static List<Dictionary<string, object>> Run(string home, params object[] requests)
        {
            List<Dictionary<string, object>> answers = new List<Dictionary<string, object>>();
            using (Process process = Start(home))
            {
                foreach (object request in requests)
                {
                    Send(process, request);
                }
                process.StandardInput.Close();
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    answers.Add(json.Deserialize<Dictionary<string, object>>(line));
                }
                Assert.True(process.WaitForExit(30000));
            }
            Assert.Equal(requests.Length, answers.Count);
            return answers;
        }
    }
}

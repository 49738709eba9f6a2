/*
 * Reads the Crestron Home UI version by running the uiversion console command, and keeps the first
 * successful result for the life of the program. version and atLeast both take the same lock
 * before calling Fetch, so only one caller at a time touches the cache, the attempt counter and
 * the timestamp. After three failed reads, Fetch tries at most once a minute.
 */
using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
    /// <summary>
    /// SOLNOTECHomeVersion reads the Crestron Home user interface version
    /// and caches it, so later calls do not ask the control system again.
    /// </summary>
    public static class SOLNOTECHomeVersion
    {
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;

        // Last version seen, and the attempts made to read it
        private static readonly object gate = new object();
        /// <summary>
        /// Stays empty until a read succeeds; Fetch and atLeast both treat empty as unknown.
        /// </summary>
        private static string homeVersion = string.Empty;
        private static int knownMajor;
        private static int knownMinor;
        private static int attempts;
        private static int lastAttempt;

        // How often and how long Home is asked again
        private const int cAttempts = 3;
        /// <summary>
        /// Milliseconds, compared against Environment.TickCount.
        /// </summary>
        private const int cHeld = 60000;

        /// <summary>
        /// Gets the version of Crestron Home UI
        /// </summary>
        /// <returns>Version</returns>
        public static string version()
        {
            onConsole?.Invoke("version()");

            lock (SOLNOTECHomeVersion.gate)
            {
                Fetch();

                return SOLNOTECHomeVersion.homeVersion;
            }
        }

        /// <summary>
        /// Checks minimum Crestron Home UI version
        /// </summary>
        /// <param name="major">Version.Major</param>
        /// <param name="minor">Version.Minor</param>
        /// <param name="unknown">If true, return true if version unknown, if false return false if version unknown</param>
        /// <returns>True if the version is at least major.minor</returns>
        public static bool atLeast(int major, int minor, bool unknown = false)
        {
            onConsole?.Invoke("atLeast(" + major + "," + minor + ")");

            lock (SOLNOTECHomeVersion.gate)
            {
                Fetch();

                // With no version read yet, the caller's unknown argument decides the answer.
                if (SOLNOTECHomeVersion.homeVersion == string.Empty)
                {
                    return unknown;
                }

                // Major is compared first and minor only on a tie. With 3.2 known, atLeast(3,1)
                // and atLeast(2,9) are true and atLeast(3,3) is false.
                return ((SOLNOTECHomeVersion.knownMajor > major) || ((SOLNOTECHomeVersion.knownMajor == major) && (SOLNOTECHomeVersion.knownMinor >= minor)));
            }
        }

        /// <summary>
        /// Reads the version of Crestron Home UI
        /// </summary>
        private static void Fetch()
        {
            // A version already read is not read again
            if (SOLNOTECHomeVersion.homeVersion != string.Empty)
            {
                return;
            }

            // After repeated failures, wait before asking again
            if ((SOLNOTECHomeVersion.attempts >= SOLNOTECHomeVersion.cAttempts) && ((Environment.TickCount - SOLNOTECHomeVersion.lastAttempt) < SOLNOTECHomeVersion.cHeld))
            {
                return;
            }

            // The first three calls each try. From then on a try is made only once 60 s have
            // passed since the previous one, and the counter is never reset.
            SOLNOTECHomeVersion.attempts++;
            SOLNOTECHomeVersion.lastAttempt = Environment.TickCount;

            onConsole?.Invoke("HomeVersion() fetch " + SOLNOTECHomeVersion.attempts);

            try
            {
                string responseString = string.Empty;
                // The response is parsed whatever the command returns; result is only logged.
                bool result = CrestronConsole.SendControlSystemCommand("uiversion", ref responseString);

                Match match = Find(responseString);

                onConsole?.Invoke("HomeVersion() result " + result + " " + match.Success);

                if (!match.Success)
                {
                    return;
                }

                // If int.Parse throws on an overlong number, the catch leaves homeVersion empty,
                // so the version stays unknown and the read is tried again later.
                SOLNOTECHomeVersion.knownMajor = int.Parse(match.Groups[2].Value);
                SOLNOTECHomeVersion.knownMinor = int.Parse(match.Groups[3].Value);
                // Set last, so homeVersion is non-empty only once both numbers have parsed.
                SOLNOTECHomeVersion.homeVersion = match.Groups[1].Value;
            }
            catch (Exception e)
            {
                onException?.Invoke(@"HomeVersion()", e);
            }
        }

        /// <summary>
        /// Finds the version within a response
        /// </summary>
        /// <param name="response">Response</param>
        /// <returns>Match</returns>
        private static Match Find(string response)
        {
            onConsole?.Invoke("Find()");

            Match match = Match.Empty;

            // The longer prefix is tried first because the shorter 'Version: - ' also matches
            // inside it.
            foreach (string prefix in new[] { @"SimplSharpPro Version: - ", @"Version: - " })
            {
                // Captures from the digits after the prefix to the CRLF at the line end. 'Version:
                // - 4.3.10 build\r\n' gives group 1 '4.3.10 build', major 4 and minor 3.
                match = Regex.Match(response ?? string.Empty, Regex.Escape(prefix) + @"((\d+)\.(\d+).*)\r\n");

                if (match.Success)
                {
                    break;
                }
            }

            return match;
        }
    }
}

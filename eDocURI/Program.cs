/*
 * Registers and handles a custom URI scheme. Run with "reg", it writes registry keys so Windows
 * starts this executable with a clicked URI as its first argument. Run with such a URI, it splits
 * the URI into decoded parts and either starts eDocStation.exe to open a file or calls a COM
 * scanning class on an STA thread. Every exception from either path ends in a message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace eDocURI
{
    class Program
    {
        // Protocol name
        private const string UriScheme = "eDoc";
        private const string FriendlyName = "eDocStation Protocol";

        static void Main(string[] args)
        {
            try
            {
                if (args.Length == 0)
                {
                    return;
                }
                else if (args[0] == "reg")
                {
                    RegisterUriScheme();
                }
                else
                {
                    // Substring(5) drops the five characters of "eDoc:", and an argument shorter
                    // than that throws and is shown below. Pluses become spaces before decoding,
                    // so a literal plus must arrive as %2B. For example, "eDoc:openSPFile&a&b&c"
                    // gives four parts.
                    string Msg = args[0].Substring(5).Replace("+", " ");
                    string[] SubMsg = Array.ConvertAll(Msg.Split('&'), DecodeUrlString);
                    // With fewer than four parts nothing happens, even for openSPFile, which uses
                    // only two values after the action name.
                    if (SubMsg.Length >= 4)
                    {
                        if (string.Equals(SubMsg[0], "openSPFile", StringComparison.OrdinalIgnoreCase))
                        {
                            LaunchEDocStationToOpenSPFile(SubMsg[1], SubMsg[2]);
                        }
                        else
                        {
                            // Force STA, as BraraTra.ScanCom is a COM class.
                            // A failure on that thread is handed back here, to be shown below.
                            Exception scanError = null;
                            var thread = new Thread(() => { try { new BraraTra.ScanCom().ScanToSharePoint(SubMsg[0], SubMsg[1], SubMsg[2], SubMsg[3]); } catch (Exception ex) { scanError = ex; } });
                            thread.SetApartmentState(ApartmentState.STA);
                            thread.Start();
                            // Join must come before reading scanError, so the variable is read
                            // only after the thread has finished.
                            thread.Join(); //Wait until thread finished.
                            if (scanError != null)
                                throw scanError;
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                // Showing the dialog sits in its own try, so a failure there also ends quietly.
                try { MessageBox.Show(Ex.Message, "eDocURI"); } catch { }
            }
        }

        /// <summary>
        /// Looks for eDocStation.exe next to this assembly and throws FileNotFoundException, which
        /// Main shows, if it is missing. The process is started without waiting for it.
        /// </summary>
        private static void LaunchEDocStationToOpenSPFile(string siteUrl, string fileUrl)
        {
            string baseDir = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            string eDocStationPath = Path.Combine(baseDir, "eDocStation.exe");
            if (!File.Exists(eDocStationPath))
            {
                throw new FileNotFoundException("Cannot find eDocStation.exe", eDocStationPath);
            }

            Process proc = new Process();
            proc.StartInfo.FileName = eDocStationPath;
            proc.StartInfo.WorkingDirectory = baseDir;
            proc.StartInfo.Arguments = $"-action openSPFile -siteurl {QuoteArgument(siteUrl)} -fileurl {QuoteArgument(fileUrl)}";
            proc.StartInfo.UseShellExecute = true;
            proc.StartInfo.ErrorDialog = true;
            proc.Start();
        }

        /// <summary>
        /// Quotes a value so that standard Windows argument parsing gives it back unchanged.
        /// Backslashes are doubled only before a quote or the closing quote. For example, a\b"c
        /// becomes "a\b\"c", and C:\dir\ becomes "C:\dir\\". Null becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in value ?? string.Empty)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (ch == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                }
                else
                {
                    sb.Append('\\', backslashes);
                    sb.Append(ch);
                }
                backslashes = 0;
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        private static string DecodeUrlString(string url)
        {
            // Decodes %XX sequences only. It does not turn '+' into a space, which is why Main
            // replaces pluses first.
            return Uri.UnescapeDataString(url);
        }

        /// <summary>
        /// Registers this application to handle a given UriScheme.
        /// </summary>
        public static void RegisterUriScheme()
        {
            try
            {
                // Writing under HKLM needs admin rights. UnauthorizedAccessException falls back to
                // HKCU, and in that case the HKCU cleanup below is skipped.
                RegisterUriScheme(Registry.LocalMachine, @"SOFTWARE\Classes\" + UriScheme);

                // Remove a previous user-level registration if it exists (current-user entry can
                // shadow HKLM and cause apps to launch an older binary).
                RemoveUserUriSchemeRegistration();
            }
            catch (System.UnauthorizedAccessException)
            {
                // Register current user.
                RegisterUriScheme(Registry.CurrentUser, @"Software\Classes\" + UriScheme);
            }
        }

        private static void RemoveUserUriSchemeRegistration()
        {
            try
            {
                // With false, a missing key does not throw, and any other failure is swallowed.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + UriScheme, false);
            }
            catch
            {
                // Ignore cleanup failures.
            }
        }

        private static void RegisterUriScheme(
            RegistryKey rootKey, /* HKLM or HKCU */
            string keyPath)
        {

            // CreateSubKey opens an existing key or creates it, so running "reg" again overwrites
            // the same values.
            using (RegistryKey key = rootKey.CreateSubKey(keyPath))
            {

                string applicationLocation = typeof(Program).Assembly.Location;
                key.SetValue("",        @"URL:" + FriendlyName);
                // The empty "URL Protocol" value marks this key as a URL scheme handler.
                key.SetValue("URL Protocol", "");

                using (var key2 = key.CreateSubKey("DefaultIcon"))
                {
                    key2.SetValue("", applicationLocation + ",1");
                }

                using (var key2 = key.CreateSubKey(@"shell\open\command"))
                {
                    // Windows replaces %1 with the whole URI, and the quotes keep it as a single
                    // argument, args[0].
                    key2.SetValue("", "\"" + applicationLocation + "\" \"%1\"");
                }
            }
        }
    }
}

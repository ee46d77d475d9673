/*
 * Registers COM type libraries during installation by running regtlibv12.exe from the install
 * folder, and encrypts strings with fixed passphrases through an external StringManager. The two
 * public registration methods each build a fixed list of .tlb file names and pass it, with the
 * install path, to RegisterTypeLibrary. That method runs the tool hidden, one library at a time,
 * and only logs each outcome to the debug output. The two public encryption methods differ only in
 * the passphrase they hand to EncryptText.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;
using System.Collections.Generic;

namespace InstallerSupport
{
    public class InstallerSupportFunctions
    {
        private static void RegisterTypeLibrary(string InstallPath, List<string> ListOfTypeLibraries)
        {
            // InstallPath is concatenated directly, so it must end with a separator: "C:\App\"
            // gives "C:\App\regtlibv12.exe", while "C:\App" would give "C:\Appregtlibv12.exe".
            var RegTlibPath = InstallPath + "regtlibv12.exe";

            foreach (string TypeLibraryToRegister in ListOfTypeLibraries)
            {
                // The quotes keep a library path that contains spaces together as one argument to
                // the tool.
                var QuotedTypeLibrary = "\"" + InstallPath + TypeLibraryToRegister + "\"";

                var RegTlibProcess = new Process();
                RegTlibProcess.StartInfo.FileName = RegTlibPath;
                RegTlibProcess.StartInfo.Arguments = QuotedTypeLibrary;
                RegTlibProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                RegTlibProcess.StartInfo.CreateNoWindow = true;
                RegTlibProcess.StartInfo.RedirectStandardOutput = true;
                // UseShellExecute must be false for RedirectStandardOutput to be allowed.
                RegTlibProcess.StartInfo.UseShellExecute = false;

                try
                {
                    Debug.WriteLine("Registering interfaces for " + QuotedTypeLibrary);
                    RegTlibProcess.Start();
                    // Waiting for each tool run to exit keeps registrations strictly one at a
                    // time; a non-zero exit code means the registration failed.
                    RegTlibProcess.WaitForExit();
                    if (RegTlibProcess.ExitCode == 0)
                        Debug.WriteLine("Interfaces for " + QuotedTypeLibrary + " registered.");
                    else
                        Debug.WriteLine("Interfaces for " + QuotedTypeLibrary + " could not be registered: exit code " + RegTlibProcess.ExitCode);
                }
                catch (Exception Ex)
                {
                    Debug.WriteLine("Interfaces for " + QuotedTypeLibrary + " could not be registered: " + Ex.Message);
                }

                // Reached after both success and a caught exception, so each process object is
                // released before the next run.
                RegTlibProcess.Dispose();
            }
        }

        public static int RegisterTypeLibrariesForBPA(string InstallPath)
        {
            var ListOfTypeLibraries = new List<string>();

            ListOfTypeLibraries.Add("PluginTemplate.tlb");
            ListOfTypeLibraries.Add("Automate.Triggers.tlb");
            ListOfTypeLibraries.Add("Automate.Triggers.Runtime.tlb");
            ListOfTypeLibraries.Add("Automate.Triggers.Stock.Runtime.tlb");
            ListOfTypeLibraries.Add("AutoMate.Messages.WCF.tlb");
            ListOfTypeLibraries.Add("AutoMate.Licensing.Client.tlb");
            ListOfTypeLibraries.Add("AutoMate.Communications.Client.tlb");

            RegisterTypeLibrary(InstallPath, ListOfTypeLibraries);

            // Returns 1 whatever happened to each library; failures show only in the debug output.
            return 1;
        }

        public static int RegisterTypeLibrariesForAutoMate(string InstallPath)
        {
            var ListOfTypeLibraries = new List<string>();

            // This list shares three libraries with RegisterTypeLibrariesForBPA but uses the AMTS
            // messages and communications libraries instead.
            ListOfTypeLibraries.Add("PluginTemplate.tlb");
            ListOfTypeLibraries.Add("Automate.Triggers.Runtime.tlb");
            ListOfTypeLibraries.Add("AutoMate.Messages.WCF.AMTS.tlb");
            ListOfTypeLibraries.Add("AutoMate.Licensing.Client.tlb");
            ListOfTypeLibraries.Add("AutoMate.Communications.Server.AMTS.tlb");

            RegisterTypeLibrary(InstallPath, ListOfTypeLibraries);

            return 1;
        }

        private static string EncryptText(string TextToEncrypt, string Passphrase)
        {
            // Null, empty or whitespace-only input skips the encryptor and is returned unchanged.
            if (!String.IsNullOrEmpty(TextToEncrypt) && !String.IsNullOrWhiteSpace(TextToEncrypt))
            {
                string EncryptedString = null;
                AutoMate.Utilities.v11.StringManager Encryptor = new AutoMate.Utilities.v11.StringManager();
                // EncryptedString is filled through ref. When the call returns false, the
                // plaintext input is returned instead, so the result alone does not show whether
                // encryption took place.
                if (Encryptor.EncryptAutoMateString(TextToEncrypt, Passphrase, ref EncryptedString))
                    return EncryptedString;
            }
            return TextToEncrypt;
        }

        public static string EncryptRemoteAdmin(string StringToEncrypt)
        {
            // Each public wrapper fixes its own passphrase, so the same input encrypts differently
            // under each wrapper.
            return EncryptText(StringToEncrypt, "AutoMate Remote Admin(.NET, English, Specific Culture)");
        }

        public static string EncryptBPAAdmin(string StringToEncrypt)
        {
            return EncryptText(StringToEncrypt, "Business Process Automator");
        }
    }
}

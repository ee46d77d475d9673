using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using Microsoft.Win32;

// *************************************************************************************
//
// File name INSTALLERDATABASEFUNCTIONS.cs
//
// Description: Contains various functions called during installation to allow database
//              functions, etc.  Called from the CreateBPAdatabase routine.
//
// *************************************************************************************
namespace InstallerDatabaseFunctions
{
    public class InstallerDatabaseFunctions
    {
        #region private members
        #endregion

        #region public members

        // ** Developer support functions - start **

        // Update these globals below for custom versions

        public static String BPAPRODUCTKEY = "{ADD1F5CE-1382-42A0-B1A9-7E228BDBFA60}";
        public static String SQLINSTANCENAME = "AME2022";
        public static String SAPASSWORD = "<SA_PASSWORD>";
        public static String DATABASENAME = "AutomateEnterprise";
        public static String ATLFILENAME = "AutoMate2022TaskFile";
        public static String VERSIONNUMBER = "2022";
        public static String x86RegistryPath = @"SOFTWARE\Automate";
        public static String SOURCENAME = "Automate Enterprise 2022 Installer";

        public enum OSType
        {
            Unknown = 0,
            Windows_7 = 1,
            Windows_Server_2008_R2 = 2,
            Windows_Server_2008 = 3,
            Windows_Vista = 4,
            Windows_Server_2003_R2 = 5,
            Windows_Home_Server = 6,
            Windows_Server_2003 = 7,
            Windows_XP = 8,
            Windows_2000 = 9,
            Windows_8 = 10,
            Windows_Server_2012 = 11,
            Windows_Server_2012_R2 = 12,
            Windows_8_1 = 13,
            Windows_10 = 14
        }

        // Interface to get OS platform version script
[DllImport("kernel32.dll")]
        private static extern bool GetVersionEx(ref OSVERSIONINFOEX osvi);
[DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int metric);
        private struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public UInt16 wServicePackMajor;
            public UInt16 wServicePackMinor;
            public UInt16 wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        #region helper methods

        static void GuardedWriteToEventLog(string Source, string Message, EventLogEntryType Type)
        {
            try
            {
                EventLog.WriteEntry(Source, Message, Type);
            }
            catch
            {

            }
        }

        #endregion

        public static OSType GetOSVersion()
        {
            OSType osType = OSType.Unknown;
            OSVERSIONINFOEX osvi = new OSVERSIONINFOEX();
            // The size field must be set before GetVersionEx is called. The API uses it to decide
            // which structure layout to fill.
            osvi.dwOSVersionInfoSize = Marshal.SizeOf(osvi);
            bool bOsVersionInfoEx = GetVersionEx(ref osvi);
            // If the call fails, or the major/minor pair is not listed below, the result is
            // Unknown. Versions reporting 6.3 and higher are not mapped here.
            if (bOsVersionInfoEx)
            {
                switch (osvi.dwMajorVersion)
                {
                    case 5:			// Windows 2003, 2003 R2, 2000, XP
                        switch (osvi.dwMinorVersion)
                        {
                            case 0:
                                osType = OSType.Windows_2000;
                                break;
                            case 1:
                                osType = OSType.Windows_XP;
                                break;
                            case 2:
                                // A nonzero value from this metric marks the R2 release of Server
                                // 2003.
                                int systemNumber = GetSystemMetrics(/*SM_SERVERR2*/89);
                                if (systemNumber == 0)
                                    osType = OSType.Windows_Server_2003;
                                else
                                    osType = OSType.Windows_Server_2003_R2;
                                break;
                        }
                        break;
                    case 6:			// Windows Vista, 7, 8 and matching servers
                        switch (osvi.dwMinorVersion)
                        {
                            case 0:
                                // The product type tells the workstation and server editions apart
                                // when they share a version number.
                                if (osvi.wProductType == /*VER_NT_WORKSTATION*/1)
                                    osType = OSType.Windows_Vista;
                                else
                                    osType = OSType.Windows_Server_2008;
                                break;
                            case 1:
                                if (osvi.wProductType == /*VER_NT_WORKSTATION*/1)
                                    osType = OSType.Windows_7;
                                else
                                    osType = OSType.Windows_Server_2008_R2;
                                break;
                            case 2:
                                if (osvi.wProductType == /*VER_NT_WORKSTATION*/1)
                                    osType = OSType.Windows_8;
                                else
                                    osType = OSType.Windows_Server_2012;
                                break;
                        }
                        break;
                }
            }
            return osType;
        }

        public static void ShowDialog(String message)
        {
            MessageBox.Show(message);
        }

        public static void Pause(Int32 Seconds)
        {
            // Seconds are converted to milliseconds in Int32. Values above 2147483 overflow.
            Thread.Sleep(Seconds * 1000);
        }

        /// <summary>
        /// Used by the installer to get the %TEMP% directory.
        /// </summary>
        public static String GetSupportFilesLocation()
        {
            // The result is %TEMP%\<product key>\CreateBPADatabase.dll. The path is only built
            // here and is not checked for existence.
            return Path.Combine(Path.GetTempPath(), BPAPRODUCTKEY, "CreateBPADatabase.dll");
        }

        // Work as you would expect the Write.EventLog to work - because we are making a call from the installer
        // and it is doing system conditions checks, we need to take no exceptions (such as opening Event Viewer).
        public static void SafelyWriteToEventlog(String Source, String Message, EventLogEntryType theEventLogEntryType)
        {
            GuardedWriteToEventLog(Source, Message, theEventLogEntryType);
        }

        // Called by the installer to create the default database in the local datastore.
        // Always returns 1; errors are written to the event log.
        public static Int32 CreateDefaultDatabase()
        {
            SqlConnection dbConnection = null;

            String str = String.Format("Attempting to create Automate Enterprise database in local {0} datastore.", SQLINSTANCENAME);
            SafelyWriteToEventlog(SOURCENAME, str, EventLogEntryType.Information);

            try
            {
                // This connects to the named instance on the local machine as sa, using the
                // password from SAPASSWORD.
                String strConnectionString = String.Format(@"Data Source=localhost\{0};User ID=sa;Password={1}", SQLINSTANCENAME, SAPASSWORD);
                
                // Set the object members.
                dbConnection = new SqlConnection(strConnectionString);

                // Open the connection.
                dbConnection.Open();

                // Create database
                String sqlString;
                // Any "]" in the name is doubled, so the name stays inside the bracketed
                // identifier. For example, "a]b" becomes [a]]b].
                sqlString = String.Format(@"CREATE DATABASE [{0}]", DATABASENAME.Replace("]", "]]"));

                SqlCommand dbCommand = new SqlCommand(sqlString, dbConnection);
                dbCommand.ExecuteNonQuery();

                // We were successful
                SafelyWriteToEventlog(SOURCENAME, "Automate Enterprise database created successfully.", EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                // This will be logged at the source...
                SafelyWriteToEventlog(SOURCENAME, ex.ToString(), EventLogEntryType.Error);
            }
            finally
            {
                // Close runs whether the CREATE succeeded or threw, so the connection is released
                // on every path.
                if (dbConnection != null)
                {
                    dbConnection.Close();
                }
            }

            // Go back to calling app
            return 1;
        }

        /// <summary>
        /// Test the connection settings on the given datastore connection string, with the
        /// datastore type given by name.
        /// </summary>
        public static Int32 TestDataStoreConnectionVariant(String DatastoreTypeString, String CurrentConnectionString)
        {
            Int32 CurrentDataStoreType = -1;

            // The names are matched exactly and case-sensitively. Any other string leaves the type
            // at -1, so no connection is created below and the open step reports "Connection
            // failed".
            if (DatastoreTypeString == "Oracle")
                CurrentDataStoreType = 3;
            else if (DatastoreTypeString == "MySql")
                CurrentDataStoreType = 2;
            else if (DatastoreTypeString == "SqlServer")
                CurrentDataStoreType = 1;
            else if (DatastoreTypeString == "OleDb")
                CurrentDataStoreType = 0;

            return InstallerDatabaseFunctions.TestDataStoreConnection(CurrentDataStoreType, CurrentConnectionString);
        }


        /// <summary>
        /// Test the connection settings on the given datastore connection string.
        /// </summary>
        public static int TestDataStoreConnection(Int32 CurrentDataStoreType, String CurrentConnectionString)
        {
            // The method returns 0 on every path. The outcome reaches the user only through the
            // message boxes and the event log.
            int iReturnValue = 0; // no error

            // Get a connection object
            DbConnection myConnection = null;

            try
            {
                switch (CurrentDataStoreType)
                {
                    case 0: myConnection = new System.Data.OleDb.OleDbConnection(CurrentConnectionString);
                        break;

                    case 1: myConnection = new SqlConnection(CurrentConnectionString);
                        break;

                    case 2: myConnection = new Devart.Data.MySql.MySqlConnection(CurrentConnectionString);
                        break;

                    case 3: myConnection = new Oracle.ManagedDataAccess.Client.OracleConnection(CurrentConnectionString);
                        break;
                }
            }
            catch (Exception theError)
            {
                // The connection string is shown in full in the dialog. The trailing spaces widen
                // the message box.
                String theDisplayString = CurrentConnectionString + "\n\n" + "Connection creation failed." + "         "; // Increase space for dialog, yuck!
                MessageBox.Show(theDisplayString, "Testing datastore connection", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SafelyWriteToEventlog(SOURCENAME, "Testing connection string: Creating connection" + "\n\n" + theError.ToString(), EventLogEntryType.Error);
                return iReturnValue; // 0
            }

            try
            {
                // Open the database
                myConnection.Open();

                String theDisplayString = CurrentConnectionString + "\n\n" + "Connection successful." + "         ";
                MessageBox.Show(theDisplayString, "Testing datastore connection", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception theError)
            {
                String theDisplayString = CurrentConnectionString + "\n\n" + "Connection failed." + "         ";
                MessageBox.Show(theDisplayString, "Testing datastore connection", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SafelyWriteToEventlog(SOURCENAME, "Testing connection string: Opening connection" + "\n\n" + theError.ToString(), EventLogEntryType.Error);
            }
            finally
            {
                // The connection is closed only if it reached the Open state. A failed Open leaves
                // nothing to close.
                if (myConnection != null)
                    if (myConnection.State == System.Data.ConnectionState.Open)
                        myConnection.Close();
            }

            return iReturnValue;
        }

        /// <summary>
        /// Opens Microsoft's Data Link File (UDL) and lets user configure connection settings.  Returns
        /// the resulting connection string.  Note that this function is COM-Interop
        /// dependent (see reference).  Also, the settings are beholden to the user's machine security and
        /// ODBC settings.  That is, users may see connection options that are not available in the connecting
        /// machine - e.g., MSDE, and so forth.  
        /// </summary>
        public static string ShowOleDbConnectionEditor()
        {
            string connectionString = string.Empty;

            try
            {
                MSDASC.DataLinks theUdlSelectorDialog = new MSDASC.DataLinksClass();
                ADODB._Connection theConnection = (ADODB._Connection)theUdlSelectorDialog.PromptNew();

                // Returns the connection string

                if (theConnection != null)
                    connectionString = theConnection.ConnectionString.ToString();
            }
            catch (Exception)
            {
                // Will get scary COM Interop error messages - so just continue on...
            }

            return connectionString;
        }

        // Called by Setup.cs before uninstalling - shutting down BPAS_EXEC.EXE now
        // since that contains the database connections and we shouldn't hang around
        // after being uninstalled gracefully...
        public static void ShutdownBPAS_EXEC()
        {
            try
            {
                // This returns early when no BPAS_EXEC process is running, so sc is not invoked
                // for a service that is not active.
                if (Process.GetProcessesByName("BPAS_EXEC").Length == 0)
                    return;

                ProcessStartInfo ServiceManager = new ProcessStartInfo();
                ServiceManager.UseShellExecute = true;
                ServiceManager.WindowStyle = ProcessWindowStyle.Hidden;
                ServiceManager.FileName = "sc";

                ServiceManager.Arguments = String.Format("stop AMExecution{0}", VERSIONNUMBER);
                Process ServiceCommand = new Process();
                ServiceCommand.StartInfo = ServiceManager;
                ServiceCommand.Start();
                // The method waits for sc to exit, but "sc stop" only requests the stop. The
                // service may still be shutting down when this returns.
                ServiceCommand.WaitForExit();
            }
            catch
            {
                // For now, just ignore
            }
        }

        // Added BPAS_MAN.EXE to shutdown list - as it runs alongside BPAS_EXEC...
        public static void ShutdownBPAS_MAN()
        {
            try
            {
                if (Process.GetProcessesByName("BPAS_MAN").Length == 0)
                    return;

                ProcessStartInfo ServiceManager = new ProcessStartInfo();
                ServiceManager.UseShellExecute = true;
                ServiceManager.WindowStyle = ProcessWindowStyle.Hidden;
                ServiceManager.FileName = "sc";
                ServiceManager.Arguments = String.Format("stop AMManagement{0}", VERSIONNUMBER);
                Process ServiceCommand = new Process();
                ServiceCommand.StartInfo = ServiceManager;
                ServiceCommand.Start();
                ServiceCommand.WaitForExit();
            }
            catch
            {
                // For now, just ignore
            }
        }

        // This is called by both the Default and Custom Automate installers.  It will return a result if it found (and stopped) a running
        // version of the Automate AMAgen and/or AMTS processes that are running - from either a 64 or 32 bit version of Automate.  This
        // will save some pain with the end user - in that they won't see open file dialog boxes that they might have missed...
        public static Int32 ShutdownAMEM()
        {
            SafelyWriteToEventlog(SOURCENAME, "ShutdownAMEM() starting...", EventLogEntryType.Warning);

            Int32 ReturnValue = 0;

            // First, lets get a list of runnings process from the system...
            Process[] processes = Process.GetProcesses();

            // Add to a List type of strings for ease of indexing
            List<String> RunningProcesses = new List<string>();
            foreach (Process theProcess in processes)
                RunningProcesses.Add(theProcess.ProcessName);

            // Note - we don't want a process object - and need to logically ignore any potential exceptions - as the user may have EventViewer
            // open, Wordpad open, etc., and doesn't need to know we tried to shut them down, so just don't care...

            // Now find a running BPA_TS.EXE and shut it down
            try
            {
                // Process names are compared without the ".exe" extension and case-sensitively, as
                // ProcessName returns them.
                if (RunningProcesses.Contains("BPA_TS"))
                {
                    SafelyWriteToEventlog(SOURCENAME, "Running 'BPA_TS.exe' process found", EventLogEntryType.Warning);
                    SafelyWriteToEventlog(SOURCENAME, String.Format("Shutting down service 'AMAgent{0}'", VERSIONNUMBER), EventLogEntryType.Warning);
                    ProcessStartInfo ServiceManager = new ProcessStartInfo();
                    ServiceManager.UseShellExecute = true;
                    ServiceManager.WindowStyle = ProcessWindowStyle.Hidden;
                    ServiceManager.FileName = "sc";

                    ServiceManager.Arguments = String.Format("stop AMAgent{0}", VERSIONNUMBER);
                    Process ServiceCommand = new Process();
                    ServiceCommand.StartInfo = ServiceManager;
                    ServiceCommand.Start();
                    ServiceCommand.WaitForExit();

                    if (ServiceCommand.ExitCode == 0)
                    {
                        SafelyWriteToEventlog(SOURCENAME, String.Format("Shut down of service 'AMAgent{0}' succeeded", VERSIONNUMBER), EventLogEntryType.Warning);

                        // The return value is a sum of flags: 1 for the agent service and 2 for
                        // the AMTS service, so 3 means both were stopped. RestartAMEM takes the
                        // same encoding. A flag is added only when sc exits with 0.
                        ReturnValue = ReturnValue + 1;
                    }
                    else
                    {
                        SafelyWriteToEventlog(SOURCENAME, String.Format("Shut down of service 'AMAgent{0}' failed", VERSIONNUMBER), EventLogEntryType.Warning);
                    }
                }
            }
            catch
            {
                // For now, just ignore
            }

            // Now find a running AMTS.EXE and shut it down
            try
            {
                if (RunningProcesses.Contains("AMTS"))
                {
                    SafelyWriteToEventlog(SOURCENAME, "Running 'AMTS.exe' process found", EventLogEntryType.Warning);
                    SafelyWriteToEventlog(SOURCENAME, String.Format("Shutting down service 'Automate{0}'", VERSIONNUMBER), EventLogEntryType.Warning);
                    ProcessStartInfo ManagerCommand = new ProcessStartInfo();
                    ManagerCommand.UseShellExecute = true;
                    ManagerCommand.WindowStyle = ProcessWindowStyle.Hidden;
                    ManagerCommand.FileName = "sc";
                    ManagerCommand.Arguments = String.Format("stop Automate{0}", VERSIONNUMBER);
                    Process ManagerCommandProcess = new Process();
                    ManagerCommandProcess.StartInfo = ManagerCommand;
                    ManagerCommandProcess.Start();
                    ManagerCommandProcess.WaitForExit();

                    if (ManagerCommandProcess.ExitCode == 0)
                    {
                        SafelyWriteToEventlog(SOURCENAME, String.Format("Shut down of service 'Automate{0}' succeeded", VERSIONNUMBER), EventLogEntryType.Warning);

                        ReturnValue = ReturnValue + 2;
                    }
                    else
                    {
                        SafelyWriteToEventlog(SOURCENAME, String.Format("Shut down of service 'Automate{0}' failed", VERSIONNUMBER), EventLogEntryType.Warning);
                    }
                }
            }
            catch
            {
                // For now, just ignore
            }

            SafelyWriteToEventlog(SOURCENAME, "ShutdownAMEM() ending...", EventLogEntryType.Warning);

            return ReturnValue;
        }

        // This is called by both the Default and Custom Automate installers.  It will restart a running
        // version of the Automate AMAgent and/or AMTS processes that are running - which may have been shut down
        // during the install, and starts those up again...
        public static void RestartAMEM(Int32 Flags)
        {
            // Flags 1 = agent, flags 2 = TS, flags 3 = both
            if ((Flags == 1) || (Flags == 3))
            {
                // Then we found a running AMAgent.EXE so let's restart it
                try
                {
                    // This message is written before "sc start" runs, and the exit code is not
                    // checked.
                    SafelyWriteToEventlog(SOURCENAME, String.Format("Restarting service 'AMAgent{0}' succeeded", VERSIONNUMBER), EventLogEntryType.Warning);

                    ProcessStartInfo ServiceManager = new ProcessStartInfo();
                    ServiceManager.UseShellExecute = true;
                    ServiceManager.WindowStyle = ProcessWindowStyle.Hidden;
                    ServiceManager.FileName = "sc";

                    ServiceManager.Arguments = String.Format("start AMAgent{0}", VERSIONNUMBER);
                    Process ServiceCommand = new Process();
                    ServiceCommand.StartInfo = ServiceManager;
                    ServiceCommand.Start();
                    ServiceCommand.WaitForExit();
                }
                catch
                {
                    // For now, just ignore
                }
            }
            
            if ((Flags == 2) || (Flags == 3))
            {
                // Then we found a running AMTS.EXE so let's restart it
                try
                {
                    SafelyWriteToEventlog(SOURCENAME, String.Format("Restarting service  'Automate{0}' succeeded", VERSIONNUMBER), EventLogEntryType.Warning);

                    ProcessStartInfo ManagerCommand = new ProcessStartInfo();
                    ManagerCommand.UseShellExecute = true;
                    ManagerCommand.WindowStyle = ProcessWindowStyle.Hidden;
                    ManagerCommand.FileName = "sc";
                    ManagerCommand.Arguments = String.Format("start Automate{0}", VERSIONNUMBER);
                    Process ManagerCommandProcess = new Process();
                    ManagerCommandProcess.StartInfo = ManagerCommand;
                    ManagerCommandProcess.Start();
                    ManagerCommandProcess.WaitForExit();
                }
                catch
                {
                    // For now, just ignore
                }
            }
        }

        // Executes a process (that's it!) called by an installer
        public static void UninstallPreviousBPAVersion()
        {
            try
            {
                // PackageUpgradeStartInfo
                ProcessStartInfo theInfo = new ProcessStartInfo();
                theInfo.UseShellExecute = true;
                theInfo.WindowStyle = ProcessWindowStyle.Hidden;
                theInfo.FileName = "msiexec.exe";
                // msiexec /x removes the product with this key. The installer waits for msiexec to
                // finish before continuing.
                theInfo.Arguments = String.Format("/x {0}", BPAPRODUCTKEY);

                Process thePackageUpgradeProcess = new Process();
                thePackageUpgradeProcess.StartInfo = theInfo;

                thePackageUpgradeProcess.Start();
                thePackageUpgradeProcess.WaitForExit();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        // Called from the installer to prompt the user for to remove other
        // AME and BPA product versions and stop running processes, services, etc. 
        public static Int32 ShowBPAUninstallPrompt()
        {
            // Show the Prompt
            CreateBPADatabase.BPAUninstallPrompt theBPAPrompt = new CreateBPADatabase.BPAUninstallPrompt();
            theBPAPrompt.ShowDialog();

            // Handle the cancel click
            return theBPAPrompt.Result;   // 0 - install, 1 - cancel, 2 - we handled full auto uninstall and cancelling is OK at this point
        }

        public static void RemoveInstalledItems( string theResult )
        {
            CreateBPADatabase.BPAUninstallPrompt.Remove( theResult );
        }

        // Called by the installer to start the uninstallation process.  By now the 
        // versions to uninstall have been stopped and removed.  This just starts
        // the final removal of the uninstaller files...
        public static void LaunchUninstaller(String theResult)
        {
            // Handle two different paths for the uninstaller, and ignore
            // errors if not found:

            List <String> OldPossiblePaths = new List<String>();
            OldPossiblePaths.Add(String.Format(" \"C:\\Program Files\\Automate Enterprise {0}\\UninstallBPADatabase.exe\"", VERSIONNUMBER));
            OldPossiblePaths.Add(String.Format(" \"C:\\Program Files (x86)\\Automate Enterprise {0}\\UninstallBPADatabase.exe\"", VERSIONNUMBER));

            foreach  (String PossiblePath in OldPossiblePaths)
            {               
                ProcessStartInfo si = new ProcessStartInfo();
                si.FileName = "cmd";
                // PossiblePath already starts with a space and carries its own quotes, so cmd
                // receives "/c \"...\"" as one quoted path. Both candidate paths are launched
                // without waiting, and a missing path only makes cmd fail.
                si.Arguments = "/c" + PossiblePath;
                si.UseShellExecute = false;
                si.RedirectStandardOutput = true;
                si.CreateNoWindow = true;
      
                Process pr = new Process();
                pr.StartInfo = si;
                pr.Start();
            }
        }

        /// <summary>
        /// Given a full path and name of an XML file 'A' and an element name in the 'A' file, gets the
        /// value as a string.   
        /// <param name="FilePathAndName">Full path and file name of the XML file to read.</param>
        /// <param name="ElementName">The name of the element 'B' whose value should be set as the Result of this call.</param>
        /// </summary>
        /// <returns>The value of element 'B'</returns>
        public static string GetElementValueFromXmlFile(String FilePathAndName, String ElementName)
        {
            String Result = string.Empty;

            // Open the file, and load into a string
            if (File.Exists(FilePathAndName))
            {
                string OriginalText = File.ReadAllText(FilePathAndName);
                String ElementStart = String.Format("<{0}>", ElementName);
                String ElementEnd = String.Format("</{0}>", ElementName);
                Int32 StartIndex = OriginalText.IndexOf(ElementStart);
                Int32 EndIndex = OriginalText.IndexOf(ElementEnd);

                if (StartIndex > -1 && EndIndex > -1)
                {
                    Int32 ResultStartIndex = StartIndex + ElementStart.Length;
                    // The value runs from just after the first start tag to the first end tag. For
                    // example, in "<a>xy</a>" the start tag is at 0 with length 3, the end tag is
                    // at 5, and the value is the 2 characters "xy". The match is plain text, so
                    // attributes or nested tags of the same name are not handled.
                    int ResultLength = EndIndex - ResultStartIndex;
                    Result = OriginalText.Substring(ResultStartIndex, ResultLength);

                }
            }

            return Result;
        }

        // Called by the installer to uninstall previous versions of AMTB related registry entries.
        // Done in Install() so we don't remove these (then not do install), then cause the MSI service 
        // to report that the previous version still exists...
        public static void RemoveAMTBRegistryEntries_AM8()
        {
            // The 11.0 installaer must uninstall past versions of registry
            // stuff that was proiveded by the MSI package - as it disucreded
            // the MSI installer cannot supports multiple versions of BPA or AME
            // going forward - and hence this essentially hand uninstalls
            // the old MSI (fully), and now manually adds the paths required
            // for each app to display AMTB in VS 2010/2012...

            try
            {
                // Wipe out the 'Flags' values added for BPAAM 8/32-bit
                string KeyPath = String.Format(x86RegistryPath + @"\Automate {0}\TaskBuilder\Toolbars", VERSIONNUMBER);
                // DeleteSubKeyTree throws when the key is absent. Each key has its own try, so one
                // missing key does not stop the others from being removed.
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(KeyPath);
            }
            catch
            {
                // For now, just ignore
            }

            try
            {
                // Wipe out the 'Flags' values added for BPAAM 8/32-bit
                string KeyPath = String.Format(x86RegistryPath + @"\Automate {0}\TaskBuilder\ToolbarsSA", VERSIONNUMBER);
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(KeyPath);
            }
            catch
            {
                // For now, just ignore
            }

            try
            {
                string KeyPath = String.Format(x86RegistryPath + @"\Automate {0}\TaskBuilder\Windows", VERSIONNUMBER);
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(KeyPath);
            }
            catch
            {
                // For now, just ignore
            }
        }

        // Called by the installer to uninstall previous versions of BPAS related registry entries.
        // Done in Install() so we don't remove these (then not do install), then cause the MSI service 
        // to report that the previous version still exists...
        public static void RemoveAMTBRegistryEntries_BPA8()
        {
            // The 6.0 installaer must uninstall past versions of registry
            // stuff that was proiveded by the MSI package - as it disucreded
            // the MSI installer cannot supports multiple versions of BPA or AME
            // going forward - and hence this essentially hand uninstalls
            // the old MSI (fully), and now manually adds the paths required
            // for each app to display AMTB in VS 2010/2012...

            try
            {
                // Wipe out the 'Flags' values added for BPAAM 8/32-bit

                string KeyPath = String.Format(x86RegistryPath + @"\BPA Agent {0}\TaskBuilder\Toolbars", VERSIONNUMBER);

                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(KeyPath);

            }
            catch
            {
                // For now, just ignore
            }

            try
            {
                // Wipe out the 'Flags' values added for BPAAM 8/32-bit

                string KeyPath = String.Format(x86RegistryPath + @"\BPA Agent {0}\TaskBuilder\ToolbarsSA", VERSIONNUMBER);

                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(KeyPath);

            }
            catch
            {
                // For now, just ignore
            }

            try
            {
                string KeyPath = String.Format(x86RegistryPath + @"\BPA Agent {0}\TaskBuilder\Windows", VERSIONNUMBER);

                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(KeyPath);
            }
            catch
            {
                // For now, just ignore
            }
        }

        // Function called by the installer to see if we need to restore the ATL file.
        // This came up in testing when an CC install would add empty files for it's versions, 
        // then the application would wipe them out since it found no data in the files.
        // If the ATL file is missing and a ~bk backup exists, the backup is copied
        // over as the ATL file.
        public static void HandleATLRemoval()
        {
            // We must use common - as thats what the apps look at now (and CC sent files there!)
            String AgentConfigDirPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + String.Format(@"\Automate\Automate {0}\", VERSIONNUMBER);

            // ATL file path and name
            String AgentConfigFullPath = AgentConfigDirPath + ATLFILENAME + ".atl";

            // Temp file saved before CC deletes it, and installs an empty one when it see's a new version only...
            String ATLFileToRestore = AgentConfigDirPath + ATLFILENAME + "~bk";

            // The backup is restored only when the ATL file is missing. An existing ATL file, even
            // an empty one, is left alone.
            if (!System.IO.File.Exists(AgentConfigFullPath))
            {
                if (System.IO.File.Exists(ATLFileToRestore))
                {
                    // Write this file in to replace the custom ATL file, as CC uninstalled the backup file...
                    System.IO.File.Copy(ATLFileToRestore, AgentConfigFullPath, true);
                }
            }
        }

        public static void Ngen(String InstallPath, String Filename)
        {
            // ngen is run from the fixed 32-bit .NET 4 Framework folder.
            string dotNetPath = @"C:\Windows\Microsoft.NET\Framework\v4.0.30319";

            try
            {
                ProcessStartInfo si = new ProcessStartInfo();
                si.UseShellExecute = true;
                si.WindowStyle = ProcessWindowStyle.Hidden;
                si.FileName = Path.Combine(dotNetPath, @"ngen.exe");
                // The assembly path is quoted so that install folders with spaces work.
                si.Arguments = String.Format("install \"{0}\"", Path.Combine(InstallPath, Filename));

                Process pr = new Process();
                pr.StartInfo = si;
                pr.Start();
                pr.WaitForExit();
            }
            catch
            {
                // For now, just ignore
            }
        }

        /// <summary>
        /// Returns xml escaped value of input
        /// </summary>
        /// <param name="input">String to escape. If you pass in a null, you will be sad.</param>
        /// <returns></returns>
        public static string EscapeForXml(string input)
        {
            var doc = new System.Xml.XmlDocument();
            var node = doc.CreateElement("t");
            node.InnerText = input;
            // Assigning InnerText and reading InnerXml lets XmlDocument escape characters such as
            // &, < and >.
            return node.InnerXml; // Will return an escaped string
        }

        /// <summary>
        ///  Searches in appropriate directory for the SQL install log, gets
        ///  last error as a string, and offers user option to read the log on
        ///  the end-users default browser.
        /// </summary>
        /// <returns>returns 0 if failed to find log or error, or 1 if user
        /// wanted to see log, and log was found, OR an installation error occured</returns>
        public static Int32 DisplaySQLServerLog()
        {
            Int32 Result = 0;

            try
            {
                // Only the "120" SQL Server setup log folder is searched, first under Program
                // Files (x86) and then under Program Files. If neither exists, the method returns
                // 0.
                String theResourceFolderToSearch = @"C:\Program Files (x86)\Microsoft SQL Server\120\Setup Bootstrap\Log";

                // If we check this, and it is not there, try this folder
                if (Directory.Exists(theResourceFolderToSearch) == false)
                {
                    theResourceFolderToSearch = @"C:\Program Files\Microsoft SQL Server\120\Setup Bootstrap\Log";

                    if (Directory.Exists(theResourceFolderToSearch) == false)
                        return Result;
                }

                String theLatestLogFolderName = String.Empty;
                Int64 HighestFolderNumberFound = 0;

                String[] folders = Directory.GetDirectories(theResourceFolderToSearch);

                // Find the most recent date
                foreach (String folder in folders)
                {
                    try
                    {
                        string folderName = folder.Replace(theResourceFolderToSearch + @"\", "");

                        // Underscores are dropped so that a timestamp-style folder name reads as
                        // one number. For example, "20220115_103000" becomes 20220115103000. Names
                        // that are not numeric throw, are caught below and are skipped, so only
                        // numeric folders compete for the highest value.
                        Int64 thisFolderNumber = Convert.ToInt64( folderName.Replace("_", ""));

                        // The strictly highest number wins. If no folder parses to a value above
                        // 0, theLatestLogFolderName stays empty and no report is opened.
                        if ( thisFolderNumber > HighestFolderNumberFound )
                        {
                            HighestFolderNumberFound = thisFolderNumber;
                            theLatestLogFolderName = folderName;
                        }
                    }
                    catch (Exception)
                    {
                        // Just keep going....
                    }
                }

                if (!String.IsNullOrEmpty(theLatestLogFolderName))
                {
                    // Load the found docs
                    theResourceFolderToSearch = theResourceFolderToSearch + "\\" + theLatestLogFolderName;
                    String theErrorMessageFile = Path.Combine(theResourceFolderToSearch, "SystemConfigurationCheck_Report.htm");

                    // Opens, reads, and closes the file...
                    String theContents = File.ReadAllText(theErrorMessageFile);

                    // Look for an object in the .htm that says PASS or FAIL with PNG...
                    Int32 FoundError = theContents.IndexOf("ProgressError.ico");
                    
                    if (FoundError > -1)
                    {
                        Result = 1;

                        // there is a built in warning dlg orp box, so we don't have to do one - but are here...
                        DialogResult theResult = MessageBox.Show("A problem occured during the installation of SQL Server. Do you wish to open the installation log?", "SQL Server log", MessageBoxButtons.YesNo);

                        if (theResult == DialogResult.Yes)
                        {
                            // open it on windows using IE
                            String thePath = String.Empty;

                            RegistryKey theRegKey = null;

                            try
                            {
                                // This key may only be in place if on an 32-bit user windows OS (32-bit dll), when read on a 64-bit OS it looks in New Node
                                theRegKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"HTTP\shell\open\command", false);

                                if (theRegKey == null)
                                {
                                    // This key will only be set if true HTTP or Windows 7 in already 64-bit - 32-bit OS on 64-bit machine will look in New Node location...
                                    theRegKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http", false);
                                }

                                if (theRegKey != null)
                                {
                                    // Get the default web browser - note - must strip out ""'s and also deal with the fact it can be set in special paths, and param's - so not so straightforward...
                                    thePath = (theRegKey.GetValue(null) as string).ToLower().Replace("\"", "");

                                    if (!thePath.EndsWith("exe"))
                                    {
                                        // This cuts the command after its last ".exe". For
                                        // example, "c:\b\browser.exe -- %1" becomes
                                        // "c:\b\browser.exe". If there is no ".exe", LastIndexOf
                                        // gives -1 and the length is 3, which keeps the first
                                        // three characters.
                                        thePath = thePath.Substring(0, thePath.LastIndexOf(".exe") + 4);
                                    }

                                    theRegKey.Close();
                                }
                            }
                            catch
                            {   // Just ignore here...
                                thePath = String.Empty;
                            }

                            try
                            {
                                String theParams = String.Format(@"""file:///{0}""", theErrorMessageFile);
                                // If thePath is empty, Process.Start throws. The catch swallows
                                // it, so the log is simply not shown.
                                Process TheBrowserLauncher = Process.Start(thePath, theParams);

                                TheBrowserLauncher.WaitForExit();
                            }
                            catch
                            {
                                // just ignore
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return Result;
        }

        // Copies prior version from Source to Dest in the Automate XYZ directory in 
        // ProgramData
        public static Boolean CopyPreviousFiles(String Source, String Dest)
        {
            Boolean Result = false;

            // Copying happens only when the destination does not exist yet. Repeat installs
            // therefore never overwrite 2022 data. The method returns false when Dest already
            // exists, when Source is missing, or when anything throws.
            if (!Directory.Exists(Dest))
            {
                // We should have been installed on the OS, 
                // and should be creating the new directory the first time...
                if (Directory.Exists(Source))
                {
                    try
                    {
                        if (!Directory.Exists(Dest))
                        {
                            Directory.CreateDirectory(Dest);
                        }

                        ProcessStartInfo theXCOPYInfo = new ProcessStartInfo();
                        theXCOPYInfo.UseShellExecute = true;
                        theXCOPYInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        theXCOPYInfo.FileName = "xcopy";

                        // Stuff in the args is fizzled by the console - so we don't see what went there - however not using args results in a brutal, open up a command line increadibly annoying message box, because 
                        // then we don't give the console input - so args stay and ahve some limitations unfortunately...
                        theXCOPYInfo.Arguments = String.Format(@"""{0}""", Source) + " " + String.Format(@"""{0}""", Dest) + " " + "/s";

                        Process theXCOPY = new Process();
                        theXCOPY.StartInfo = theXCOPYInfo;
                        theXCOPY.Start();
                        theXCOPY.WaitForExit();

                        // This is set once xcopy has exited, regardless of how many files it
                        // copied.
                        Result = true;
                    }
                    catch
                    {
                        // For now, just ignore
                    }   
                }
            }

            return Result;
        }

        // Copies prior version from Source to Dest in the Automate XYZ directory in 
        // ProgramData
        public static Boolean CopyPreviousFiles1(String Source, String Dest)
        {
            Boolean Result = false;

            if (!Directory.Exists(Dest))
            {
                // We should have been installed on the OS, 
                // and should be creating the new directory the first time...
                if (Directory.Exists(Source))
                {
                    try
                    {
                        if (!Directory.Exists(Dest))
                        {
                            Directory.CreateDirectory(Dest);
                        }

                        // Only top-level files are copied, with no subfolders. File.Copy without
                        // overwrite throws on a name clash. Because Dest was just created, it
                        // starts empty.
                        string[] theFiles = Directory.GetFiles(Source);

                        for (int i = 0; i < theFiles.Length; i++)
                        {
                            var file = theFiles[i];
                            var dest = Path.Combine(Dest, Path.GetFileName(file));
                            File.Copy(file, dest);
                        }
                    
                        Result = true;
                    }
                    catch
                    {
                        // For now, just ignore
                    }
                }
            }

            return Result;
        }


        // Called by the installer to copy data from the 11.x version of AME to the
        // 2022 version of the directory...
        public static void CopyPreviousAMEFiles()
        {
            String AMEPathPrevious = @"C:\ProgramData\Automate\Automate Enterprise 11";
            String AMEPathCurrent = @"C:\ProgramData\Automate\Automate Enterprise 2022";
   
            // If we need the file, do a xcopy
            if (CopyPreviousFiles(AMEPathPrevious, AMEPathCurrent) == true)
            {
                // Finally, touch the copied XML config files so their timestamps are updated...
                try
                {
                    ProcessStartInfo theProcessInfo = new ProcessStartInfo();
                    theProcessInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    theProcessInfo.FileName = "cmd.exe";
                    // "copy /b file +,," is the cmd idiom for updating a file's timestamp without
                    // changing its contents. The wildcard applies it to every copied .xml file in
                    // the new folder.
                    theProcessInfo.Arguments = String.Format(@"/C copy /b /y ""{0}"" +,, ""{0}"" ", AMEPathCurrent + @"\*.xml");
                    Process theTouchFiles = new Process();
                    theTouchFiles.StartInfo = theProcessInfo;
                    theTouchFiles.Start();
                    theTouchFiles.WaitForExit();
                }
                catch ( Exception ex)
                {
                    SafelyWriteToEventlog(SOURCENAME, ex.ToString(), EventLogEntryType.Error );                
                    // just continue on...
                }

                String Message = ("Copied existing Automate Enterprise 11 config files for use in Automate Enterprise 2022.");
                SafelyWriteToEventlog(SOURCENAME, Message, EventLogEntryType.Information);
            }
        }

        // Called by the installer to copy data from the 11.x version of AME AGent to the
        // 2022 version of the directory...
        public static void CopyPreviousAgentFiles()
        {
            String AMEAgentPathPrevious = @"C:\ProgramData\Automate\Automate Agent 11";
            String AMEAgentPathCurrent = @"C:\ProgramData\Automate\Automate Enterprise 2022 Agent";

            // If we need the file, do a xcopy
            if (CopyPreviousFiles( AMEAgentPathPrevious, AMEAgentPathCurrent ) == true)
            {
                String Message = ("Copied existing Automate Enterprise 11 Agent config files for use in Automate Enterprise 2022.");
                SafelyWriteToEventlog(SOURCENAME, Message, EventLogEntryType.Information);
            }
        }

        // Called by the installer to copy data from the 11.x version of Automate to
        // the 2022 version of the directory...
        public static void CopyPreviousAMFiles()
        {
            String AMPathPrevious = @"C:\ProgramData\Automate\Automate 11";
            String AMPathCurrent = @"C:\ProgramData\Automate\Automate 2022";
   
            // If we need the file, do a xcopy
            if (CopyPreviousFiles(AMPathPrevious, AMPathCurrent) == true)
            {
                String Message = ("Copied existing Automate 11 config files for use in Automate 2022.");
                SafelyWriteToEventlog(SOURCENAME, Message, EventLogEntryType.Information);

                // Now - to connect up 11.x to 2022...
                if ( UpgradeATLFileTo2022Paths() == true )
                {
                    Message = ("Changed copied Automate 11 ATL file paths to Automate 2022.");
                    SafelyWriteToEventlog(SOURCENAME, Message, EventLogEntryType.Information);
                }

                // Now - to connect up 11.x to 2022...
                if ( UpgradeConfigTo2022Paths() == true )
                {
                    Message = ("Changed copied Automate 11 TaskService config file paths to Automate 2022.");
                    SafelyWriteToEventlog(SOURCENAME, Message, EventLogEntryType.Information);
                }
            }
        }

        // Called to rename a copied 11 ATL file in the new install directory, and change its paths to
        // 2022...
        public static  Boolean UpgradeATLFileTo2022Paths()
        {
            Boolean Result = false;

            String AtlFullPath = @"C:\ProgramData\Automate\Automate 2022\AutoMate11TaskFile.atl";
            String AtlFullPath2022 = @"C:\ProgramData\Automate\Automate 2022\AutoMate2022TaskFile.atl";

            try
            {
                // Only need to do a greedy path replacement when we find the correct, and new name file
                // in the 12.0 directory to work on (in case we have an incomplete atl enst file copy due
                // to file lock for example, when work again on, or the ata; file name needs to be changed,
                // etc...sidfestepping much more coding here!!
                if (File.Exists(AtlFullPath) && !File.Exists(AtlFullPath2022)  )
                {
                    // Move the file before we make any changes, and then make the file changes greedy...
                    File.Move(AtlFullPath, AtlFullPath2022);

                    // 64bit int path made default for now, could have to check
                    // a flag further down the road in order to support the
                    // custom installer?                    
                    String[] Lines = File.ReadAllLines(AtlFullPath2022);
                    StringBuilder TextBuilder = new StringBuilder();

                    foreach (String theLine in Lines)
                    {
                        // Both the backslash and forward-slash spellings of the old folder are
                        // rewritten. String.Replace is case-sensitive, so only the exact
                        // "AutoMate\AutoMate 11" casing is matched. Lines using other casings are
                        // copied through unchanged.
                        TextBuilder.AppendLine( theLine.Replace( @"C:\ProgramData\AutoMate\AutoMate 11", @"C:\ProgramData\Automate\Automate 2022").Replace(@"C:/ProgramData/AutoMate/AutoMate 11", @"C:/ProgramData/Automate/Automate 2022" ));
                    }

                    // The file is rewritten as UTF-8 whatever its original encoding was.
                    // AppendLine also adds a line break after the last line.
                    File.WriteAllText(AtlFullPath2022, TextBuilder.ToString(), System.Text.Encoding.UTF8);
                }

                // This is true whenever nothing threw, including when no 11 ATL file was found and
                // nothing changed.
                Result = true; // Could have failed, but we continue!
            }
            catch
            {
                String Message = ("Automate 2022 ATL file path change to for use in Automate 2022 failed.");
                SafelyWriteToEventlog(SOURCENAME, Message, EventLogEntryType.Information);
            }
            
            return Result;
        }

        // Called to change the paths in a copied TaskService config file to
        // 2022...
        public static  Boolean UpgradeConfigTo2022Paths()
        {
            Boolean Result = false;

            String TaskServiceConfig = @"C:\ProgramData\Automate\Automate 2022\TaskService.config.xml";

            try
            {
                if ( File.Exists( TaskServiceConfig ))
                {
                    // 64bit int path made default for now, could have to check
                    // a flag further down the road in order to support the
                    // custom installer?                    
                    if ( File.Exists( TaskServiceConfig ) )
                    {
                        String[] Lines = File.ReadAllLines(TaskServiceConfig);
                        StringBuilder TextBuilder = new StringBuilder();

                        foreach (String theLine in Lines)
                        {
                            // Only the backslash form of the old path is replaced here. As with
                            // the ATL file, the match is case-sensitive.
                            TextBuilder.AppendLine( theLine.Replace( @"C:\ProgramData\AutoMate\AutoMate 11", @"C:\ProgramData\Automate\Automate 2022" ));
                        }

                        File.WriteAllText(TaskServiceConfig, TextBuilder.ToString(), System.Text.Encoding.UTF8);
                    }
                }

                // This is true whenever nothing threw, including when the config file is absent.
                Result = true; // Could have failed, but we continue!
            }
            catch
            {
                String Message = ("Automate 2022 TaskService config file path change to for use in Automate 2022 failed.");
                SafelyWriteToEventlog(SOURCENAME, Message, EventLogEntryType.Information);
            }
            
            return Result;
        }


        // Called by the installer to copy a previous registry entries, and
        // put them in 2022 registry path
        public static void CopyPreviousRegistry(String OldRegistryPath, String NewRegistryPath, RegistryKey BaseKey)
        {
            // CreateSubKey opens the key if it already exists, so values already there are
            // overwritten by the copied ones.
            RegistryKey NewKey = BaseKey.CreateSubKey(NewRegistryPath);

            // OpenSubKey returns null for a missing path, and GetValueNames would then throw.
            // Callers check that the old key exists before the first call.
            RegistryKey OldKey = BaseKey.OpenSubKey(OldRegistryPath);
            string[] NewValueNames = OldKey.GetValueNames();

            foreach (string valueName in NewValueNames)
            {
                object value = OldKey.GetValue(valueName);
                // Each value's kind is read and reapplied so that DWORD, multi-string and
                // expand-string values keep their type.
                RegistryValueKind kind = OldKey.GetValueKind(valueName);
                NewKey.SetValue(valueName, value, kind);
            }

            // Not all keys have sub-keys...
            String[] SubKeyNames = OldKey.GetSubKeyNames();

            // Copy child keys recusively 
            for (int i = 0; i < SubKeyNames.Length; i++)
                CopyPreviousRegistry(OldRegistryPath + "\\" + SubKeyNames[i], NewRegistryPath + "\\" + SubKeyNames[i], BaseKey);

            OldKey.Close();
            NewKey.Close();
        }

        // Called bu the installer to copy Aoutmate registry values into the 2022
        // path
        public static void CopyPreviousAMERegistry()
        {
            RegistryKey HKLM32 = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
            RegistryKey HKLM64 = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);

            // We may have to try  multiple paths, search for 64, then 32 path - as we don't know what we are installed upon,
            // or some thing installer provided to say - so loop through the two options...
            List<RegistryKey> regKeys64And32 = new List<RegistryKey> { HKLM64, HKLM32 };

            // The same order and rules as the Agent and Automate registry copies: the 64-bit view
            // first, then the 32-bit view.
            foreach ( RegistryKey theKey in regKeys64And32)
            {
                // Add both a 32 and 64 bit path to the list of possible locations
                string PathToCheckForPrevious = @"SOFTWARE\AutoMate";
                string CurrentAmSubKey = PathToCheckForPrevious + @"\Automate Enterprise 2022";
                string PreviousAmSubKey = PathToCheckForPrevious + @"\Automate Enterprise 11";

                // The one we are installing on top of...
                RegistryKey OldKey = theKey.OpenSubKey(PreviousAmSubKey);

                RegistryKey CheckNewExistState = theKey.OpenSubKey(CurrentAmSubKey);

                // If this is the first install for 2022
                if ( CheckNewExistState == null )
                {
                    if (OldKey != null)
                    {
                        CopyPreviousRegistry(PreviousAmSubKey, CurrentAmSubKey, theKey);
                        string Message = ("Copied existing Automate Enterprise 11 registry values for use in Automate Enterprise 2022.");
                        SafelyWriteToEventlog(SOURCENAME, Message, EventLogEntryType.Information);
                    }
                }

                if (OldKey != null)
                    OldKey.Close();
                if (CheckNewExistState != null)
                    CheckNewExistState.Close();
            }
        }

        // Called by the installer to copy Agent registry values into the 2022
        // path
        public static void CopyPreviousAgentRegistry()
        {
            RegistryKey HKLM32 = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
            RegistryKey HKLM64 = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);

            // We may have to try  multiple paths, search for 64, then 32 path - as we don't know what we are installed upon,
            // or some thing installer provided to say - so loop through the two options...
            List<RegistryKey> regKeys64And32 = new List<RegistryKey> { HKLM64, HKLM32 };

            // The 64-bit view is handled first, then the 32-bit view. Each view is checked and
            // copied on its own, so one view can be copied while the other is skipped.
            foreach ( RegistryKey theKey in regKeys64And32)
            {
                // Add both a 32 and 64 bit path to the list of possible locations
                string PathToCheckForPrevious = @"SOFTWARE\AutoMate";
                string CurrentAmSubKey = PathToCheckForPrevious + @"\Automate Enterprise 2022 Agent";
                string PreviousAmSubKey = PathToCheckForPrevious + @"\Automate Agent 11";

                // The one we are installing on top of...
                RegistryKey OldKey = theKey.OpenSubKey(PreviousAmSubKey);

                RegistryKey CheckNewExistState = theKey.OpenSubKey(CurrentAmSubKey);
                
                // If this is the first install for 2022
                if ( CheckNewExistState == null )
                {
                    if (OldKey != null)
                    {
                        CopyPreviousRegistry(PreviousAmSubKey, CurrentAmSubKey, theKey);
                        string Message = ("Copied existing Automate Enterprise 11 registry values for use in Automate Enterprise 2022.");
                        SafelyWriteToEventlog(SOURCENAME, Message, EventLogEntryType.Information);
                    }
                    else
                    {
                        // This message is built but not written anywhere.
                        string Message = String.Format("[{0}] No keys detected", PreviousAmSubKey);
                    }
                }
                else
                {
                    string Message = String.Format("[{0}] Registry key already exists", CurrentAmSubKey);
                }

                if (OldKey != null)
                    OldKey.Close();
                if (CheckNewExistState != null)
                    CheckNewExistState.Close();
            }
        }

        // Called by the installer to copy Automate registry values into the 2022
        // path
        public static void CopyPreviousAMRegistry()
        {
            RegistryKey HKLM32 = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
            RegistryKey HKLM64 = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);

            // We may have to try  multiple paths, search for 64, then 32 path - as we don't know what we are installed upon,
            // or some thing installer provided to say - so loop through the two options...
            List<RegistryKey> regKeys64And32 = new List<RegistryKey> { HKLM64, HKLM32 };

            // This follows the same order and rules as the Agent registry copy above: the 64-bit
            // view first, then the 32-bit view.
            foreach ( RegistryKey theKey in regKeys64And32)
            {
                // Add both a 32 and 64 bit path to the list of possible locations
                string PathToCheckForPrevious = @"SOFTWARE\AutoMate";
                string CurrentAmSubKey = PathToCheckForPrevious + @"\Automate 2022";
                string PreviousAmSubKey = PathToCheckForPrevious + @"\Automate 11";

                // The one we are installing on top of...
                RegistryKey OldKey = theKey.OpenSubKey(PreviousAmSubKey);

                // The 2022 key is opened only to test whether it exists.
                RegistryKey CheckNewExistState = theKey.OpenSubKey(CurrentAmSubKey);
                
                // If this is the first install for 2022
                if ( CheckNewExistState == null )
                {
                    if (OldKey != null)
                    {
                        CopyPreviousRegistry(PreviousAmSubKey, CurrentAmSubKey, theKey);
                        string Message = ("Copied existing Automate 11 registry values for use in Automate 2022.");
                        SafelyWriteToEventlog(SOURCENAME, Message, EventLogEntryType.Information);
                    }
                    else
                    {
                        string Message = String.Format("[{0}] No keys detected", PreviousAmSubKey);
                    }
                }
                else
                {
                    string Message = String.Format("[{0}] Registry key already exists", CurrentAmSubKey);
                }

                if (OldKey != null)
                    OldKey.Close();
                if (CheckNewExistState != null)
                    CheckNewExistState.Close();
            }
        }


        // Called by the Installer to unzip help and install...
        public static void UnzipHelpFile(String InstallPath, String FileName)
        {
            String SourceType = "Automate Installer";
            
            String HelpArchive = Path.Combine(InstallPath, FileName);
            String NewHelpDir = Path.Combine(InstallPath, "Help");
            String Message = String.Format("Installing HTML Help to [{0}]", NewHelpDir);
            SafelyWriteToEventlog(SourceType, Message, EventLogEntryType.Warning);

            if (File.Exists(HelpArchive))
            {
                if (Directory.Exists(NewHelpDir))
                {
                    // Should have been removed during UI for uninstall of the previous version, but
                    // in case it wasn't...
                    SafelyWriteToEventlog(SourceType, @"\Help directory already exists. Will try to remove directory...", EventLogEntryType.Warning);

                    try
                    {
                        // The old folder is removed first because ExtractToDirectory throws when a
                        // file it would write already exists.
                        Directory.Delete(NewHelpDir, true);
                        SafelyWriteToEventlog(SourceType, @"Previous \Help directory removed successfully.", EventLogEntryType.Warning);
                    }
                    catch (Exception)
                    {
                        SafelyWriteToEventlog(SourceType, @"Error when deleting existing \Help directory.", EventLogEntryType.Warning);
                        // If the old folder cannot be deleted, extraction is skipped entirely, so
                        // a partly deleted folder is never mixed with new files.
                        return;
                    }
                    
                }
                else
                {
                    SafelyWriteToEventlog(SourceType, @"HTML Help folder not found.", EventLogEntryType.Warning);
                }

                try
                {
                    Message = String.Format(@"Uncompressing help archive.", NewHelpDir);
                    SafelyWriteToEventlog(SourceType, Message, EventLogEntryType.Warning);

                    using (ZipArchive archive = ZipFile.Open(HelpArchive, ZipArchiveMode.Read))
                    {
                        // The archive is disposed by the using block even if extraction throws.
                        archive.ExtractToDirectory(NewHelpDir);
                    }
                }
                catch (Exception)
                {
                    SafelyWriteToEventlog(SourceType, @"Error when uncompressing help archive.", EventLogEntryType.Warning);
                }
            }
            else
            {
                Message = String.Format(@"Help archive [{0}] not found.", HelpArchive);
                SafelyWriteToEventlog(SourceType, Message, EventLogEntryType.Warning);
            }
        }

        // Called by the installer to uninstall previous HTML help.
        public static void UninstallHTMLHelp(String InstallPath)
        {
            String SourceType = "Automate Installer";            
            String HelpDir = Path.Combine(InstallPath, "Help");

            // A missing Help folder is logged and treated as nothing to remove.
            if (!Directory.Exists(HelpDir))
            {
                String Message = String.Format(@"HTML Help folder not found.");
                SafelyWriteToEventlog(SourceType, Message, EventLogEntryType.Warning);
                return;
            }
            else
            {
                try
                {
                    Directory.Delete(HelpDir, true);
                }
                catch (Exception)
                {
                    SafelyWriteToEventlog(SourceType, @"Error when uninstalling HTML help.", EventLogEntryType.Warning);
                }
            }

        }

        #endregion

        #region internal members
        #endregion

        #region de-constructors

        public InstallerDatabaseFunctions()
        {
        }

        #endregion

        #region private support functions
        #endregion
    }
}

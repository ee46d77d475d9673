using System;
using System.Windows.Forms;

// *************************************************************************************
//
// File name BPAUNINSTALLPROMPT.cs
//
// Description: The prompt shown by ShowBPAUninstallPrompt before installing: other installed
//              versions must be removed, and their running services stopped, first.
//
// *************************************************************************************
namespace CreateBPADatabase
{
    public class BPAUninstallPrompt : Form
    {
        // 0 - install, 1 - cancel, 2 - uninstall the other versions first. Closing the window
        // leaves it at cancel.
        public Int32 Result = 1;

        public BPAUninstallPrompt()
        {
            Text = "Automate Enterprise Installer";
            Width = 460;
            Height = 190;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;

            Label theMessage = new Label();
            theMessage.Text = "Other installed versions of Automate Enterprise must be removed, and their running services stopped, before this installation can go on.\n\n"
                + "Uninstall removes them now; Install goes on without removing them; Cancel stops the installation.";
            theMessage.SetBounds(12, 12, 420, 90);
            Controls.Add(theMessage);

            AddButton("Uninstall", 2, 186);
            AddButton("Install", 0, 268);
            AddButton("Cancel", 1, 350);
        }

        private void AddButton(String theText, Int32 theResult, Int32 Left)
        {
            Button theButton = new Button();
            theButton.Text = theText;
            theButton.SetBounds(Left, 112, 80, 26);
            theButton.Click += delegate { Result = theResult; Close(); };
            Controls.Add(theButton);
        }

        // Called with the prompt's answer as the installer hands it on: "2" stops the running
        // services and uninstalls the previous version; any other answer removes nothing.
        public static void Remove(String theResult)
        {
            if (theResult != "2")
                return;

            InstallerDatabaseFunctions.InstallerDatabaseFunctions.ShutdownBPAS_EXEC();
            InstallerDatabaseFunctions.InstallerDatabaseFunctions.ShutdownBPAS_MAN();
            InstallerDatabaseFunctions.InstallerDatabaseFunctions.ShutdownAMEM();
            InstallerDatabaseFunctions.InstallerDatabaseFunctions.UninstallPreviousBPAVersion();
        }
    }
}

/*
 * Runs a bare main form whose Shown event starts the library's upgrade check, passing a
 * one-element flag array the library can set to "true"; after the form closes, the program prints
 * updatePatch.exe resolved against the working directory at that moment.
 */
using System;
using System.IO;
using System.Windows.Forms;
using onlineUpgrade;

// A host program: its main form checks for an upgrade when shown. Arguments: [CHS|EN] [silent]
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        string lang = args.Length > 0 ? args[0] : "EN";
        bool silent = args.Length > 1 && args[1] == "silent";
        string[] runUpdate = { "false" };
        Form mainForm = new Form { Text = "onlineUpgrade example" };
        fspub_OnlineUpgrade upgrade = new fspub_OnlineUpgrade("example", "onlineUpgrade example", lang, silent, mainForm, runUpdate);
        mainForm.Shown += (sender, e) => upgrade.startOnlineUpgrade();
        Application.Run(mainForm);
        if (runUpdate[0] == "true")
            Console.WriteLine(Path.GetFullPath("updatePatch.exe"));
    }
}

/*
 * Each test runs the library for one product ID through Check, which shows a real WinForms main
 * form, sends default-proxy web requests to the given server and answers the library's message
 * boxes from a UI timer. Check returns an Outcome with the box texts in order, the downloaded
 * patch text, the shared run-update flag, whether the library closed the form itself and the final
 * working directory. Tests compare these with the expected messages and patches, and
 * AssertNothingDownloaded groups the checks for runs that end without a patch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using onlineUpgrade;
using Xunit;

// The jobs of the upgrade check, run as a host runs them against the update server stand-in,
// started with tests/data.sql and tests/patches. The test host has no entry assembly, so under Mono
// Application.ProductVersion is the library's own version: 1.0.
public class OnlineUpgradeTests
{
    /// <summary>
    /// Expected as the first box of every non-silent English run that the tests check.
    /// </summary>
    const string Start = "Start connecting to the online upgrade server.You may continue using the software until we inform you.";

    /// <summary>
    /// What one run leaves behind: Closed is true only when the library, not the idle timeout,
    /// closed the main form; Patch is the text of updatePatch.exe in PatchFolder, or null; Folder
    /// is the working directory when the message loop ended.
    /// </summary>
    class Outcome
    {
        public List<string> Boxes = new List<string>();
        public string[] RunUpdate = { "false" };
        public bool Closed;
        public string Patch;
        public string Folder;
        public string PatchFolder;
    }

    // Hosts the library in a main form, started two levels below a new "update patch" folder, and answers
    // each message box with the next answer, else OK (its first button if it lacks that one); ends when the
    // library closes the main form or nothing has been shown for three seconds.
    static Outcome Check(string prodID, string lang = "EN", bool silent = false, string server = "http://127.0.0.1:8380", params string[] answers)
    {
        var outcome = new Outcome();
        // A random temp root gives each run fresh folders: root/update patch for the patch and
        // root/host/bin as the working directory, so test 308 can see the library move into the
        // patch folder.
        string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        outcome.PatchFolder = Directory.CreateDirectory(Path.Combine(root, "update patch")).FullName;
        string cwd = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(root, "host", "bin")).FullName);
        // Requests that use the default proxy go to this address, so host names in the library's
        // URLs reach the given port; the tests pass port 1, where nothing listens, for the
        // no-connection case.
        WebRequest.DefaultWebProxy = new WebProxy(server);
        var mainForm = new Form();
        var upgrade = new fspub_OnlineUpgrade(prodID, "Demo", lang, silent, mainForm, outcome.RunUpdate);
        mainForm.Shown += (sender, e) => upgrade.startOnlineUpgrade();
        // Boxes already recorded, so a box that stays open across ticks is not recorded twice; its
        // count also picks the answer for the next box.
        var answered = new HashSet<Form>();
        DateTime lastBox = DateTime.Now;
        bool closing = false;
        // A Windows Forms timer, so ticks run on the main form's thread every 100 ms while
        // Application.Run is active.
        var timer = new Timer { Interval = 100 };
        timer.Tick += (sender, e) =>
        {
            Form box;
            try { box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && !answered.Contains(f)); }
            catch (InvalidOperationException) { return; } // a box opened on the library's thread meanwhile
            if (box != null)
            {
                answered.Add(box);
                lastBox = DateTime.Now;
                outcome.Boxes.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                // With answers {"OK", "Yes"}, the first box gets OK, the second Yes, and the third
                // and later OK.
                string answer = answered.Count <= answers.Length ? answers[answered.Count - 1] : "OK";
                // OrderBy on a bool puts false first, so the button whose text, with "&" mnemonics
                // removed, equals the answer sorts first; if none matches, the stable sort leaves
                // the first button. BeginInvoke runs the click on the box's own thread.
                box.BeginInvoke(new Action(() => box.Controls.OfType<Button>().OrderBy(b => b.Text.Replace("&", "") != answer).First().PerformClick()));
            }
            else if ((DateTime.Now - lastBox).TotalSeconds > 3 && !closing)
            {
                closing = true;
                mainForm.Close();
            }
        };
        timer.Start();
        Application.Run(mainForm);
        timer.Dispose();
        outcome.Closed = !closing;
        // Read before the directory is restored, to capture any move made by the library.
        outcome.Folder = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(cwd);
        string patch = Path.Combine(outcome.PatchFolder, "updatePatch.exe");
        outcome.Patch = File.Exists(patch) ? File.ReadAllText(patch) : null;
        return outcome;
    }

    /// <summary>
    /// No patch file, an unset flag and a form the library did not close together mean the run
    /// ended without an upgrade.
    /// </summary>
    static void AssertNothingDownloaded(Outcome outcome)
    {
        Assert.Null(outcome.Patch);
        Assert.Equal("false", outcome.RunUpdate[0]);
        Assert.False(outcome.Closed);
    }

    [Fact]
    public void ConstructorRefusesOtherLanguages()
    {
        // Assert.Throws requires exactly Exception, not a subclass, for a language other than CHS
        // or EN.
        Assert.Throws<Exception>(() => new fspub_OnlineUpgrade("direct", "Demo", "DE", false, new Form(), new[] { "false" }));
    }

    [Fact]
    public void DirectUpgradeDownloadsThePatchClosesTheMainFormAndMovesIntoThePatchFolder()
    {
        Outcome outcome = Check("direct");
        Assert.Equal(new[] { Start, "New version of Demo available,click OK to start downloading new patch.The upgrading process will automatically start later.",
            "Download upgrade patch completed.Click OK to quit the software and start upgrading." }, outcome.Boxes);
        Assert.Equal("patch for the current framework", outcome.Patch);
        Assert.Equal("true", outcome.RunUpdate[0]);
        Assert.True(outcome.Closed);
        Assert.Equal(outcome.PatchFolder, outcome.Folder);
        Assert.Equal(outcome.Boxes, Check("twodigit").Boxes); // 1.10 is newer than 1.9
    }
    [Fact]
    public void LatestVersionDownloadsNothing()
    {
        Outcome outcome = Check("latest");
        Assert.Equal(new[] { Start, "You are using the latest version." }, outcome.Boxes);
        AssertNothingDownloaded(outcome);
        // Silent mode suppresses even the Start box when no upgrade is found.
        outcome = Check("latest", silent: true);
        Assert.Empty(outcome.Boxes);
        AssertNothingDownloaded(outcome);
    }

    [Fact]
    public void FrameworkUpgradeDownloadsThePatchForTheNewFrameworkOnlyOnYes()
    {
        Outcome outcome = Check("framework", answers: new[] { "OK", "Yes" });
        Assert.Contains("requires Microsoft .Net framework 4.8 .If you have already installed it", outcome.Boxes[1]);
        Assert.Equal("patch for the new framework", outcome.Patch);
        Assert.True(outcome.Closed);
        outcome = Check("framework", answers: new[] { "OK", "No" });
        // On No, no box follows the framework question.
        Assert.Equal(2, outcome.Boxes.Count);
        AssertNothingDownloaded(outcome);
    }

    [Fact]
    public void SeveralNewVersionsDownloadTheNewestOnYesElseTheNewestOnTheCurrentFramework()
    {
        Outcome outcome = Check("several", answers: new[] { "OK", "Yes" });
        Assert.Contains("Running the latest version requires Microsoft .Net framework 4.8 .", outcome.Boxes[1]);
        Assert.Equal("patch for the new framework", outcome.Patch);
        outcome = Check("several", answers: new[] { "OK", "No" });
        Assert.Equal("patch for the current framework", outcome.Patch);
        Assert.Equal("true", outcome.RunUpdate[0]);
    }

    [Fact]
    public void WithoutAPatchForTheCurrentVersionTheCompletePackageIsDownloadedElseTheUserIsToldToContactUs()
    {
        Assert.Equal("patch for the current framework", Check("complete").Patch);
        Outcome outcome = Check("none");
        Assert.Equal("Please contact us to start manual upgrading or you may visit http://www.updates.example to download the upgrade patch.", outcome.Boxes.Last());
        AssertNothingDownloaded(outcome);
        outcome = Check("none", silent: true);
        // In silent mode, the contact message is not shown, while other boxes are not checked.
        Assert.DoesNotContain(outcome.Boxes, box => box.StartsWith("Please contact us"));
        AssertNothingDownloaded(outcome);
    }

    [Fact]
    public void WithoutTheServerTheUserIsToldThereIsNoInternetConnection()
    {
        Outcome outcome = Check("direct", server: "http://127.0.0.1:1");
        Assert.Equal(new[] { Start, "Sorry,failed to upgrade without active Internet connection.Please try again later." }, outcome.Boxes);
        AssertNothingDownloaded(outcome);
        outcome = Check("direct", silent: true, server: "http://127.0.0.1:1");
        Assert.Empty(outcome.Boxes);
        AssertNothingDownloaded(outcome);
    }

    [Fact]
    public void ChineseMessagesForCHS()
    {
        Assert.Equal(new[] { "开始连接在线更新服务器，您可以继续使用其它功能。", "您使用的软件是最新版本，无需升级。" }, Check("latest", "CHS").Boxes);
    }
}

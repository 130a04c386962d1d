/*
 * Runs the setup's WinForms window on a separate STA thread inside the test process and drives it
 * through private fields reached by reflection. The constructor redirects XDG_DATA_HOME,
 * XDG_DESKTOP_DIR and PATH into the SetupProcess home, saving each old value so Dispose can put it
 * back before deleting the home. Browser places an executable script named after an expected URL
 * under home/browser, which comes first on PATH. When the window opens that URL, the script writes
 * its own path to Opened, and WaitOpened polls for that file. Run answers each message box with
 * queued results and records its caption for the assertions.
 */
extern alias setup;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using setup::SetupImmersiveExplorer;
using setup::SetupImmersiveExplorer.Properties;
using Xunit;

namespace Tests.Setup
{
    // These tests change this process's environment, so they run alone.
    [CollectionDefinition("SetupWindow", DisableParallelization = true)]
    public class SetupWindowCollection { }

    /// <summary>
    /// Drives the setup's window in this process. Mono reads XDG_DATA_HOME (%LOCALAPPDATA%) and
    /// XDG_DESKTOP_DIR at each call, so they point into a temporary home. Mono's shell execute
    /// looks a URL up on PATH first: a script at that path stands in for the browser.
    /// </summary>
    [Collection("SetupWindow")]
    public class SetupWindowTests : IDisposable
    {
        readonly SetupProcess setup = new SetupProcess();
        /// <summary>
        /// The previous value of each variable SetEnv changed, null when it was unset.
        /// </summary>
        readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        readonly List<string> boxes = new List<string>();
        string Desktop { get { return Path.Combine(setup.Home, "Desktop"); } }
        string Opened { get { return Path.Combine(setup.Home, "opened"); } }

        public SetupWindowTests()
        {
            SetEnv("XDG_DATA_HOME", Path.Combine(setup.Home, ".local", "share"));
            SetEnv("XDG_DESKTOP_DIR", Desktop);
            SetEnv("PATH", Path.Combine(setup.Home, "browser") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        void SetEnv(string name, string value)
        {
            saved[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }

        public void Dispose()
        {
            foreach (var e in saved) Environment.SetEnvironmentVariable(e.Key, e.Value);
            setup.Dispose();
        }

        void Browser(string url)
        {
            // The URL becomes a relative path under home/browser, with its slashes making nested
            // folders. The script's full path, which it echoes as $0, therefore ends with the URL.
            string script = Path.Combine(setup.Home, "browser", url);
            Directory.CreateDirectory(Path.GetDirectoryName(script));
            // Written aside and renamed, so that once Opened exists it holds the whole URL.
            File.WriteAllText(script, "#!/bin/sh\necho \"$0\" > '" + Opened + ".part' && mv '" + Opened + ".part' '" + Opened + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
        }

        string WaitOpened()
        {
            // Polls every 100 ms for about 10 s at most. Returns an empty string when nothing was
            // opened.
            for (int i = 0; i < 100 && !File.Exists(Opened); i++) Thread.Sleep(100);
            return File.Exists(Opened) ? File.ReadAllText(Opened) : "";
        }

        static string Version()
        {
            Version v = typeof(SetupMain).Assembly.GetName().Version;
            // Major.minor.build: the three parts the expected URLs carry.
            return v.Major + "." + v.Minor + "." + v.Build;
        }

        static T Control<T>(SetupMain form, string name)
        {
            // Reads a private instance field of the form by name. If no such field exists,
            // GetField returns null and the call throws NullReferenceException.
            return (T)typeof(SetupMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        static void Click(LinkLabel link)
        {
            // Invokes the protected OnLinkClicked with the first Link, which raises LinkClicked
            // the way a user's click would.
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
        }

        /// <summary>
        /// Runs the window until it closes (at most 30 s), calling act once it is shown. Each message
        /// box is answered with the next of answers and its caption recorded in boxes.
        /// </summary>
        bool Run(Action<SetupMain> act, params DialogResult[] answers)
        {
            Exception error = null;
            bool closed = false;
            // The window runs its own message loop on this thread. An exception thrown there is
            // caught and rethrown on the test thread after Join.
            var thread = new Thread(() =>
            {
                try
                {
                    var form = new SetupMain();
                    var answered = new List<Form>();
                    var timer = new System.Windows.Forms.Timer { Interval = 100 };
                    timer.Tick += (s, e) =>
                    {
                        // The loop walks a copy, so OpenForms can change while boxes are being
                        // closed.
                        foreach (Form box in new System.Collections.ArrayList(Application.OpenForms))
                            if (box != form && box.Visible && !answered.Contains(box))
                            {
                                answered.Add(box);
                                boxes.Add(box.Text);
                                // The nth box gets the nth answer, and any box beyond the given
                                // answers gets Cancel. Setting DialogResult on a modal box closes
                                // it.
                                box.DialogResult = boxes.Count <= answers.Length ? answers[boxes.Count - 1] : DialogResult.Cancel;
                            }
                    };
                    // The timer starts before act runs, so boxes that act opens on the window's
                    // thread also get answered.
                    form.Shown += (s, e) => { timer.Start(); act(form); };
                    form.FormClosed += (s, e) => closed = true;
                    Application.Run(form);
                    timer.Dispose();
                }
                catch (Exception e) { error = e; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            // A background thread, so a window that never closes does not keep the test process
            // alive.
            thread.IsBackground = true;
            thread.Start();
            // Fails after 30 seconds. The return value reports whether FormClosed fired.
            Assert.True(thread.Join(30000), "the setup window did not close");
            if (error != null) throw new Exception("in the window", error);
            return closed;
        }

        [Fact]
        public void WindowShowsItsTextsAndTheLicenceLinkOpensTheLicencePage()
        {
            string licence = "https://www.product-site.example/license/?src=setup&version=" + Version();
            Browser(licence);
            string[] texts = null;

            // Reads the texts and clicks the licence link while the window is open, then closes
            // it.
            Run(form =>
            {
                texts = new[] { form.Text, Control<Label>(form, "lbTitle").Text, Control<Label>(form, "lbMain").Text,
                    Control<Button>(form, "btnInstall").Text, Control<LinkLabel>(form, "linkUninstall").Text,
                    Control<LinkLabel>(form, "linkExtract").Text };
                Click(Control<LinkLabel>(form, "linkLicense"));
                form.Close();
            });

            Assert.Equal("Immersive Explorer setup", texts[0]);
            Assert.Equal("Immersive Explorer", texts[1]);
            Assert.StartsWith("Welcome to Immersive Explorer!", texts[2]);
            Assert.Equal(new[] { "Install", "Uninstall", "Extract portable version" }, new[] { texts[3], texts[4], texts[5] });
            Assert.Contains(licence, WaitOpened());
            Assert.Empty(boxes);
        }

        [Fact]
        public void InstallOfflineAfterTheExpiryOffersTheDownloadClosesAndInstallsNothing()
        {
            Browser("https://www.product-site.example/?src=v" + Version());
            // The install folder that SetupProcess created is removed, so its absence afterwards
            // shows that nothing was installed.
            Directory.Delete(setup.InstallFolder);

            // The single Yes answers the "Update available" box, after which the download page
            // opens and the window closes.
            bool closed = Run(form => Control<Button>(form, "btnInstall").PerformClick(), DialogResult.Yes);

            Assert.True(closed);
            Assert.Equal(new[] { "Update available" }, boxes);
            Assert.Contains("https://www.product-site.example/?src=v" + Version(), WaitOpened());
            Assert.False(Directory.Exists(setup.InstallFolder));
        }

        [Fact]
        public void ExtractWritesTheEmbeddedZipToTheDesktopAndAsksBeforeReplacingIt()
        {
            string zip = setup.Touch("Desktop/ImmersiveExplorer.zip");
            bool keptOnNo = false, openAfterNo = false;

            bool closed = Run(form =>
            {
                // The first click finds the zip already on the desktop and asks. The answer is No,
                // so the file keeps its content and the window stays open.
                Click(Control<LinkLabel>(form, "linkExtract"));
                keptOnNo = File.ReadAllText(zip) == "Desktop/ImmersiveExplorer.zip";
                openAfterNo = form.Visible;
                // Second click: Yes to replacing the file, then OK to the information box.
                Click(Control<LinkLabel>(form, "linkExtract"));
            }, DialogResult.No, DialogResult.Yes, DialogResult.OK);

            Assert.True(keptOnNo);
            Assert.True(openAfterNo);
            // Both questions have empty captions; the last box is captioned Information.
            Assert.Equal(new[] { "", "", "Information" }, boxes);
            // The desktop file now holds exactly the zip embedded in the setup's resources.
            Assert.Equal(Resources.ImmersiveExplorer, File.ReadAllBytes(zip));
            Assert.True(closed);
        }
    }
}

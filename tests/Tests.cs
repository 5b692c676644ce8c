/*
 * Tests the installer's windows without a user by polling for new forms on a timer, turning each
 * into text and closing it. Read reports a message box's text, or every version of an Info window
 * with its programs. Shown runs an action and collects those texts. One test runs the program's
 * entry point against a listing file reached through VERSIONS_URL. The other registers a temporary
 * folder and checks that Install downloads into it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Collections.Generic;
using Microsoft.Win32;
using Xunit;

namespace Gspeak_Installer{
    public class Tests{
        // A message box's text, or each version of an Info window with the programs it lists.
        static string Read(Form f) {
            // A form with a non-public msgbox_text field counts as a message box. Any other form
            // must hold exactly one ComboBox and one ListBox, or Single throws.
            FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            if (text != null) return (string)text.GetValue(f);
            ComboBox versions = f.Controls.OfType<ComboBox>().Single();
            string shown = "";
            for (int i = 0; i < versions.Items.Count; i++) {
                // Selecting the version fires Info's handler that refills the ListBox, so the next
                // line reads that version's programs.
                versions.SelectedIndex = i;
                shown += versions.Items[i] + ": " + String.Join(", ", f.Controls.OfType<ListBox>().Single().Items.Cast<string>()) + "\n";
            }
            return shown;
        }

        // Reads and closes each window that opens while act runs.
        static List<string> Shown(Action act) {
            // Forms open before act runs are recorded so that only new windows are read.
            List<Form> seen = Application.OpenForms.Cast<Form>().ToList();
            List<string> shown = new List<string>();
            // This Timer ticks through the thread's message loop, so ticks arrive while act is
            // pumping messages, as a modal box or a running form does. Closing the window is what
            // lets act return.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (o, e) => {
                foreach (Form f in Application.OpenForms.Cast<Form>().Except(seen).ToList()) {
                    // The form is marked as seen before it closes, so later ticks never read it
                    // twice.
                    seen.Add(f);
                    shown.Add(Read(f));
                    f.Close();
                }
            };
            timer.Start();
            act();
            timer.Stop();
            return shown;
        }

        /// <summary>
        /// Program A is listed under versions 1 and 2, and B only under 2. Neither key holds a
        /// folder, which gives the expected "1: A: not found\n2: A: not found, B: not found\n".
        /// </summary>
        const string Listing = "version = {15}\navaliable = {1,2}\nsoftware = {\nname = \"A\"\n\nkey = \"HKEY_CURRENT_USER\\None\"\naddto = {1,2}\n}\nsoftware = {\nname = \"B\"\n\nkey = \"HKEY_CURRENT_USER\\None\"\naddto = {2}\n}";

        [Theory]
        [InlineData(Listing, "1: A: not found\n2: A: not found, B: not found\n")]
        [InlineData("version = {14}", "Installer outdated!")]
        [InlineData("avaliable = {1}", "Connection to server failed!")]
        [InlineData("version = {15}", "Connection to server failed!")]
        [InlineData("version = {15}\navaliable = {1}\nsoftware = {\n\n\n\naddto = {}\n}", "1: \n")]
        [InlineData(null, "server failed\nError: ")]
        public void StartChecksTheListing(string listing, string shown) {
            string file = Path.GetTempFileName();
            // A null listing deletes the file so the URL points at nothing, which triggers the
            // download failure message. Contains then matches only the start of that message,
            // since the status text varies.
            if (listing == null) File.Delete(file); else File.WriteAllText(file, listing);
            Environment.SetEnvironmentVariable("VERSIONS_URL", "file://" + file);
            Assert.Contains(shown, Shown(() => typeof(Info).Assembly.EntryPoint.Invoke(null, null)).Single());
        }

        [Fact]
        public void InstallDownloadsIntoRegisteredFolders() {
            string folder = Directory.CreateDirectory(Path.GetTempPath() + Guid.NewGuid()).FullName, source = Path.GetTempFileName();
            File.WriteAllText(source, "payload");
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\InstallerTest", "", folder);
            Version v = new Version(1);
            v.req.Add(new Software("Tool", @"HKEY_CURRENT_USER\Software\InstallerTest", "file://" + source));
            v.req.Add(new Software("Missing", @"HKEY_CURRENT_USER\Software\InstallerTestMissing", "file:///x"));
            Info info = new Info(new List<Version> { v });
            info.Show();

            Assert.Equal("1: Tool: " + folder + ", Missing: not found\n", Read(info));
            Assert.Equal(new[] { "Missing not found!", "Installation finished!" }, Shown(info.Controls.OfType<Button>().Single().PerformClick));
            // The saved name equals the source's file name because Install keeps the URL text
            // after its last slash.
            Assert.Equal("payload", File.ReadAllText(Path.Combine(folder, Path.GetFileName(source))));
        }
    }
}

/*
 * Downloads a plain-text manifest, requires its version entry to equal 15, then builds Version
 * objects from the avaliable list and attaches each software block to the versions named in its
 * addto list. Everything is parsed with regular expressions over the raw response. The finished
 * list goes to the Info form; format and web errors end in a message box instead.
 */
using System;
using System.Net;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace Gspeak_Installer{
    public class Software{
        public string name { get; set; }
        public string path { get; set; }
        public string dl { get; set; }
        
        /// <summary>
        /// The manifest's key value is passed in as path.
        /// </summary>
        public Software(string name, string path, string dl){
            this.name = name;
            this.path = path;
            this.dl = dl;
        }
    }

    public class Version{
        public int    V { get; set; }
        public List<Software> req { get; set; }

        /// <summary>
        /// req starts empty and is filled by Main while matching software blocks.
        /// </summary>
        public Version(int V) {
            this.V = V;
            this.req = new List<Software>();
        }
    }


    static class Program
    {
        [STAThread]
        static void Main() {
            System.Net.ServicePointManager.Expect100Continue = true;
            // Only TLS 1.2 is enabled for this process's requests.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            WebClient client = new WebClient();

            try {
                // VERSIONS_URL overrides the default manifest address.
                string    response = client.DownloadString(Environment.GetEnvironmentVariable("VERSIONS_URL") ?? "https://updates.example/versions");

                Match version = Regex.Match(response, "version = {(.*)}");

                if (!version.Success) { MessageBox.Show("Connection to server failed!"); return; }

                // A non-numeric value throws FormatException, which is reported below as a
                // connection failure.
                if (15 != Int32.Parse(version.Groups[1].ToString())) {
                    MessageBox.Show("Installer outdated!");
                    return;
                }

                Match listed = Regex.Match(response, "avaliable = {(.*)}");

                List<Version> avaliable = new List<Version>();

                // For example "avaliable = {14, 15}" gives two Versions, since Int32.Parse accepts
                // surrounding spaces; an empty or missing list throws FormatException.
                foreach (string i in listed.Groups[1].ToString().Split(',')) avaliable.Add(new Version(Int32.Parse(i)));

                // A block must be the opening line, three single lines, then a line holding
                // braces, then a closing brace, because dot does not match newlines.
                foreach (Match i in Regex.Matches(response, "software = {\\n(.*\\n.*\\n.*\\n.*{.*})\\n}"))
                {
                    string inmatch = i.Groups[1].ToString();

                    Match name = Regex.Match(inmatch, "name = \"(.*)\"");
                    Match dl   = Regex.Match(inmatch, "dl = \"(.*)\"");
                    Match key  = Regex.Match(inmatch, "key = \"(.*)\"");
                    Match at   = Regex.Match(inmatch, "addto = {(.*)}");

                    // A field that did not match yields an empty string.
                    Software s = new Software(name.Groups[1].ToString(), key.Groups[1].ToString(), dl.Groups[1].ToString());

                    foreach (string j in at.Groups[1].ToString().Split(',')) {
                        // The break means that if a version number is listed twice, only its first
                        // Version gets the software.
                        foreach (Version k in avaliable) {
                            // Empty or non-numeric entries and unlisted versions are skipped silently.
                            if (Int32.TryParse(j, out int n) && k.V == n) {
                                k.req.Add(s);
                                break;
                            }
                        }
                    }
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Run blocks until the Info form closes.
                Application.Run(new Info(avaliable));
            } 
            catch (FormatException) { MessageBox.Show("Connection to server failed!"); }
            catch (WebException err) {
                MessageBox.Show("Connection to Gspeak server failed\n" + String.Format("Error: {0}\n", err.Status), null, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }
    }
}

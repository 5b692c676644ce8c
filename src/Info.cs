/*
 * Shows a window where the user picks a version and sees, for each program that version requires,
 * the folder read from that program's registry key. Clicking Install downloads each required
 * program's file into that folder. A program with no folder is reported and skipped. A download
 * error stops the run and shows its status.
 */
using System;
using System.Net;
using System.Windows.Forms;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Gspeak_Installer{
    public class Info : Form{
        List<Version> avaliable;
        ComboBox versions = new ComboBox();
        ListBox  programs = new ListBox();
        Button   install  = new Button();

        public Info(List<Version> avaliable) {
            this.avaliable = avaliable;
            Text = "Installer";

            versions.Dock = DockStyle.Top;
            versions.DropDownStyle = ComboBoxStyle.DropDownList;
            // Refills the program list on every selection change. Setting SelectedIndex at the end
            // of the constructor fires this, so the first version's programs appear at once.
            versions.SelectedIndexChanged += (o, e) => {
                programs.Items.Clear();
                foreach (Software s in avaliable[versions.SelectedIndex].req)
                    programs.Items.Add(s.name + ": " + (Folder(s) ?? "not found"));
            };

            programs.Dock = DockStyle.Fill;
            install.Dock = DockStyle.Bottom;
            install.Text = "Install";
            install.Click += (o, e) => Install();

            // The Fill-docked list is added first so that it takes only the space left by the Top
            // and Bottom controls added after it.
            Controls.Add(programs);
            Controls.Add(versions);
            Controls.Add(install);

            foreach (Version v in avaliable) versions.Items.Add(v.V);
            if (avaliable.Count > 0) versions.SelectedIndex = 0;
        }

        // The default value of the program's registry key is its install folder.
        static string Folder(Software s) {
            // GetValue yields null both when the key is absent and when it has no default value,
            // and callers treat null as not found.
            return (string)Registry.GetValue(s.path, "", null);
        }

        void Install() {
            WebClient client = new WebClient();

            // Only WebException is caught. A failed download ends the loop, so later programs are
            // skipped and the finished message is not shown.
            try {
                foreach (Software s in avaliable[versions.SelectedIndex].req) {
                    string folder = Folder(s);

                    if (folder == null) { MessageBox.Show(s.name + " not found!"); continue; }

                    client.DownloadFile(s.dl, System.IO.Path.Combine(folder, s.dl.Substring(s.dl.LastIndexOf('/') + 1)));
                }
                MessageBox.Show("Installation finished!");
            }
            catch (WebException err) {
                MessageBox.Show("Download failed\n" + String.Format("Error: {0}\n", err.Status), null, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }
    }
}

/*
 * Windows Forms front end: it loads the change file named on the command line or picked with Open,
 * shows which database each change fits and the backups beside every database found, and runs
 * Apply or Restore from buttons. ShowAll rebuilds both lists from a fresh search after each
 * action, and the targets it stores are what Apply writes. Each action runs through Try, which
 * turns any exception into an error box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace Playproof.VdjHelper {
    /// <summary>
    /// The order of these values must match StateWords, which is indexed by the numeric state.
    /// </summary>
    internal enum Where { Ready, AlreadyDone, NotFound }

    // The database file that a change fits, and how it fits.
    internal class Target {
        public Change Change;
        public Where State;
        public string Path;
    }

    internal static class HelperProgram {
        [STAThread]
        private static void Main(string[] args) {
            Application.EnableVisualStyles();
            // The first argument, if any, is taken as the path of a change file.
            Application.Run(new HelperForm(args.Length > 0 ? args[0] : null));
        }
    }

    internal class HelperForm : Form {
        private static readonly string[] StateWords = { "ready to write", "already done", "not found" };
        private readonly ListView targetList;
        private readonly ListView backupList;
        private ChangeFile changeFile;
        private List<Target> targets = new List<Target>();

        public HelperForm(string changePath) {
            Text = "Playproof VirtualDJ helper";
            Width = 900;
            Height = 500;
            // The Fill list is added before the Top-docked controls so WinForms docks those first
            // and the backup list takes the space left below them.
            backupList = AddList(DockStyle.Fill, "Backup folder", "Backup", "Time");
            targetList = AddList(DockStyle.Top, "Change", "Database");
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            AddButton(buttons, "Open...", OpenClicked);
            AddButton(buttons, "Apply", ApplyClicked);
            AddButton(buttons, "Restore", RestoreClicked);
            Controls.Add(buttons);
            Load += delegate {
                // The change file loads in its own Try so that a bad file still lets the lists
                // appear.
                Try(delegate {
                    if (changePath != null) changeFile = ChangeFile.Load(changePath);
                });
                Try(ShowAll);
            };
        }

        private ListView AddList(DockStyle dock, params string[] columns) {
            ListView list = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Dock = dock, Height = 150 };
            foreach (string column in columns) list.Columns.Add(column, 280);
            Controls.Add(list);
            return list;
        }

        private static void AddButton(FlowLayoutPanel buttons, string text, EventHandler click) {
            Button button = new Button { Text = text, AutoSize = true };
            button.Click += click;
            buttons.Controls.Add(button);
        }

        /// <summary>
        /// Shows any exception's message in an error box and swallows it, so the caller carries on
        /// after a failure.
        /// </summary>
        private void Try(Action action) {
            try {
                action();
            } catch (Exception ex) {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void Say(string message) {
            MessageBox.Show(this, message, Text);
        }

        private void ShowAll() {
            List<string> databases = Files.Candidates(null);
            targetList.Items.Clear();
            if (changeFile != null) {
                // Targets are rebuilt against the freshly found databases, so their states reflect
                // the files as they are now.
                targets = Files.Locate(changeFile, databases);
                foreach (Target target in targets)
                    targetList.Items.Add(new ListViewItem(new[] { StateWords[(int)target.State], target.Path ?? "" }));
            }
            backupList.Items.Clear();
            foreach (string database in databases)
                foreach (FileInfo backup in Files.Backups(Path.GetDirectoryName(database))) {
                    ListViewItem item = new ListViewItem(new[] { backup.DirectoryName, backup.Name, backup.CreationTime.ToString() });
                    // RestoreClicked reads this FileInfo back from the selected row.
                    item.Tag = backup;
                    backupList.Items.Add(item);
                }
        }

        private void OpenClicked(object sender, EventArgs e) {
            using (OpenFileDialog dialog = new OpenFileDialog()) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                Try(delegate {
                    // If loading fails, the previously loaded change file stays in use.
                    changeFile = ChangeFile.Load(dialog.FileName);
                    ShowAll();
                });
            }
        }

        private void ApplyClicked(object sender, EventArgs e) {
            Try(delegate {
                List<string> made = new List<string>();
                // Uses the targets from the last ShowAll; if one Apply throws, the rest are not
                // written and no success message appears, though earlier writes stand.
                foreach (Target target in targets)
                    if (target.State == Where.Ready) made.Add(Files.Apply(changeFile, target));
                Say(made.Count == 0 ? "Nothing is ready to write." : "Written. The database as it was is kept as " + string.Join(", ", made) + ".");
            });
            // Refreshes in a separate Try so the lists update after a failure too.
            Try(ShowAll);
        }

        private void RestoreClicked(object sender, EventArgs e) {
            if (backupList.SelectedItems.Count == 0) return;
            FileInfo backup = (FileInfo)backupList.SelectedItems[0].Tag;
            Try(delegate {
                string kept = Files.Restore(backup.DirectoryName, backup.Name);
                Say(kept == "" ? "The database already was " + backup.Name + "." : "Put back " + backup.Name + ". The database as it was is kept as " + kept + ".");
            });
            Try(ShowAll);
        }
    }
}

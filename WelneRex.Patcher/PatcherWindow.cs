/*
 * Runs the patcher as a Windows Forms window. Main starts PatcherWindow, which lays out a folder
 * row, an action row and a read-only log. A folder can be chosen by Browse, by Enter, by leaving
 * the box, or from Steam's default on first show. Each choice runs FindGameRoot and then
 * BuildCheck on the game assembly, keeping the results in root and build. Patch and Verify refuse
 * until both are set. Every button action goes through Run, which turns exceptions into a log line
 * and an error box, and Installer writes its progress through the window's Log.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelneRex.Patcher
{
    static class Program
    {
        /// <summary>
        /// Windows Forms and its FolderBrowserDialog need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new PatcherWindow());
        }
    }

    /// <summary>
    /// The game folder, the check of its Assembly-CSharp, Patch, Verify and Restore, and the log
    /// Installer writes to. Errors are shown, not thrown.
    /// </summary>
    sealed class PatcherWindow : Form
    {
        readonly TextBox folder = new TextBox { Dock = DockStyle.Fill };
        readonly CheckBox untested = new CheckBox { Text = "Install on an untested build", AutoSize = true };
        readonly TextBox output = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
            Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9),
        };
        readonly Installer installer;
        /// <summary>
        /// Choose sets root and resets build together. build stays null until BuildCheck succeeds
        /// for the current root, and Chosen blocks Patch and Verify while it is.
        /// </summary>
        string root;
        BuildCheck build;

        internal PatcherWindow()
        {
            Text = "WelneRex Patcher " + Installer.Version;
            ClientSize = new Size(900, 560);
            // Installer is given Log, so its messages land in the same box as the window's own.
            installer = new Installer(Log);

            var browse = new Button { Text = "Browse...", AutoSize = true };
            browse.Click += (s, e) =>
            {
                using (var dialog = new FolderBrowserDialog { Description = "People Playground's folder" })
                    if (dialog.ShowDialog(this) == DialogResult.OK) Choose(dialog.SelectedPath);
            };
            folder.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) Choose(folder.Text); };
            // Leaving the box re-runs Choose only when the text differs from the accepted root.
            // Tabbing away after a successful choice therefore doesn't repeat the check.
            folder.Leave += (s, e) => { if (folder.Text != root) Choose(folder.Text); };

            var top = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3 };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            top.Controls.Add(new Label { Text = "Game folder:", AutoSize = true, Anchor = AnchorStyles.Left });
            top.Controls.Add(folder);
            top.Controls.Add(browse);

            var actions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            actions.Controls.Add(untested);
            actions.Controls.Add(Action("Patch", () => { if (Chosen()) installer.Patch(root, build, untested.Checked); }));
            actions.Controls.Add(Action("Verify", () => { if (Chosen()) installer.Verify(root, build); }));
            actions.Controls.Add(Action("Restore", Restore));

            // The Fill control is added first and top last. Docking lays out the last-added
            // control first, so top sits at the very top, actions under it, and the log fills the
            // rest.
            Controls.Add(output);
            Controls.Add(actions);
            Controls.Add(top);

            var found = Installer.SteamDefaultRoot();
            // Deferred to Shown, so the check's log lines and any error box appear over a window
            // that is already visible.
            if (found != null) Shown += (s, e) => Choose(found);
        }

        Button Action(string text, Action action)
        {
            var button = new Button { Text = text, AutoSize = true };
            // Clicks go through Run, so a throwing action is reported and not raised into the
            // message loop.
            button.Click += (s, e) => Run(action);
            return button;
        }

        void Choose(string input)
        {
            // FindGameRoot gives null for a folder that isn't the game's. build is reset first so
            // a check of the previous folder can't pair with the new root.
            root = Installer.FindGameRoot(input);
            build = null;
            if (root == null)
            {
                Log("That isn't People Playground's folder (no People Playground.exe beside People Playground_Data): " + input);
                return;
            }
            // The box shows the resolved root, which can differ from what was typed.
            folder.Text = root;
            Log("Game folder: " + root);
            // If BuildCheck.Run throws, Run reports it and build stays null, so Patch and Verify
            // refuse until a folder is chosen again.
            Run(() =>
            {
                build = BuildCheck.Run(Installer.GameAssembly(root));
                Log(build.Describe());
            });
        }

        bool Chosen()
        {
            if (root == null) Log("Choose the game folder first.");
            else if (build == null) Log("The game's Assembly-CSharp.dll couldn't be checked, so nothing was done.");
            return root != null && build != null;
        }

        // Restore's force is the player's yes to removing WelneRex without a backup.
        void Restore()
        {
            // Restore needs only a root, not a build check. It runs inside Run through Action, so
            // any other exception, including one from the forced retry, is logged and shown.
            if (root == null)
            {
                Log("Choose the game folder first.");
                return;
            }
            try
            {
                // Only an InvalidOperationException whose message starts with "No backup found" is
                // caught below, matched by ordinal prefix. If Installer's wording changes, this
                // case falls through to Run's generic error instead of offering the forced
                // removal.
                installer.Restore(root, false);
            }
            catch (InvalidOperationException e) when (e.Message.StartsWith("No backup found", StringComparison.Ordinal))
            {
                Log(e.Message);
                if (MessageBox.Show(this, e.Message + "\n\nRemove WelneRex anyway?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    installer.Restore(root, true);
            }
        }

        void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Log("ERROR: " + e.Message);
                MessageBox.Show(this, e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        void Log(string text)
        {
            // CRLF is first folded to LF so it isn't doubled, then every LF becomes the platform
            // newline, which a multiline TextBox needs to break lines. For example, "a\r\nb\nc"
            // shows as three lines.
            output.AppendText(text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine) + Environment.NewLine);
        }
    }
}

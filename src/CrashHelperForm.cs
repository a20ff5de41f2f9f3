/*
 * Lets the user pick a build folder, checks it, and then runs a crash-log parser script on
 * captured crash text. SetFolderPath is the gate: it clears the map and elf paths and disables the
 * generate button, and it re-enables the button and raises BuildPathChanged only when every check
 * passes. Those checks are that .map and .elf files are present, that a parent folder has a
 * subfolder ending in -SHELL, and that the script exists below it. generateResultsBtn_Click relies
 * on the shellFile, elfFile and mapFile values set by that gate. It writes ErrorText to a file,
 * runs the script, and shows its stdout, or its stderr if stdout is empty.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;


namespace CrashDetector
{
    public class CrashHelperForm : Form
    {
        /// <summary>
        /// Raised only after every check in SetFolderPath passes, and it carries the accepted
        /// folder path.
        /// </summary>
        public event EventHandler<string> BuildPathChanged;
        /// <summary>
        /// Appended straight to the -SHELL folder's full path, so it must begin with a backslash.
        /// </summary>
        public const string PathToPyModule = @"\mbed-os\tools\debug_tools\crash_log_parser\crash_log_parser.py";

        private IContainer components = null;
        private Button folderPathBtn;
        private TextBox outputTextbox;
        private Button generateResultsBtn;
        private TextBox folderPathTextbox;
        private FolderBrowserDialog crashFolderDialog;
        private Button fetchWarningsBtn;

        /// <summary>
        /// The getter returns the dialog's SelectedPath, which SetFolderPath updates only for an
        /// existing folder. The setter runs the full validation.
        /// </summary>
        public string FolderPath { get { return crashFolderDialog.SelectedPath; } set { SetFolderPath(value); } }
        public string ErrorText { protected get; set; } = "";

        /// <summary>
        /// These hold full paths from Directory.GetFiles or the directory search, and an empty
        /// string means the file or folder was not found.
        /// </summary>
        protected string mapFile = "";
        protected string elfFile = "";
        protected string shellFile = "";

        public CrashHelperForm()
        {
            InitializeComponent();
        }

        private void folderPathBtn_Click(object sender, EventArgs e)
        {
            if (crashFolderDialog.ShowDialog() == DialogResult.OK)
            {
                SetFolderPath(crashFolderDialog.SelectedPath);
            }
        }

        private void SetFolderPath(string folderPath)
        {
            // The button is disabled first, so every early return below leaves generation off
            // until a later call succeeds.
            generateResultsBtn.Enabled = false;
            mapFile = "";
            elfFile = "";
            if (!System.IO.Directory.Exists(folderPath))
            {
                folderPathTextbox.Text = "Folder path does not exist!";
                return;
            }
            crashFolderDialog.SelectedPath = folderPath;
            // Get .map & .elf files
            string[] filesInDir = System.IO.Directory.GetFiles(folderPath);
            // If several files share an extension, the last one returned is kept.
            foreach (string file in filesInDir)
            {
                // The match is case-sensitive, so a file ending in ".MAP" is not picked up.
                if (file.EndsWith(".map"))
                {
                    mapFile = file;
                }
                else if (file.EndsWith(".elf"))
                {
                    elfFile = file;
                }
            }
            if (mapFile == "" && elfFile == "")
            {
                folderPathTextbox.Text = ".map and .elf files not preset";
                return;
            }
            else if (mapFile == "")
            {
                folderPathTextbox.Text = ".map file not present.";
                return;
            }
            else if (elfFile == "")
            {
                folderPathTextbox.Text = ".elf file not present.";
                return;
            }

            // Find directory above with -SHELL
            System.IO.DirectoryInfo currentSearchDirectory = System.IO.Directory.GetParent(folderPath);
            // The search climbs from the folder's parent. For C:\p\out\build it checks C:\p\out,
            // then C:\p, then C:\, and stops at the first folder with a subfolder ending in
            // -SHELL. GetDirectories can throw on an unreadable folder, and the catch reports
            // that.
            try
            {
                while (currentSearchDirectory != null && !currentSearchDirectory.GetDirectories().Any( dI => dI.Name.EndsWith("-SHELL") ))
                {
                    currentSearchDirectory = System.IO.Directory.GetParent(currentSearchDirectory.FullName);
                }
            }
            catch (Exception ex)
            {
                folderPathTextbox.Text = "Good not find '-Shell' Folder";
                outputTextbox.Text = ex.Message;
                return;
            }
            // A null here means the search passed the root without finding a match.
            if (currentSearchDirectory == null)
            {
                folderPathTextbox.Text = "Good not find '-Shell' Folder";
                return;
            }
            // First cannot fail here, because the loop stopped on a folder that has a match.
            shellFile = currentSearchDirectory.GetDirectories().First(dI => dI.Name.EndsWith("-SHELL")).FullName;

            // check for py module
            if (!System.IO.File.Exists(shellFile + PathToPyModule))
            {
                folderPathTextbox.Text = "Could not find crash_log_parser.py in Shell folder";
                return;
            }

            folderPathTextbox.Text = folderPath;
            BuildPathChanged?.Invoke(this, folderPath);
            generateResultsBtn.Enabled = true;
        }

        private void generateResultsBtn_Click(object sender, EventArgs e)
        {
            // The file sits in the -SHELL folder and is overwritten on each run.
            string errorFilePath = shellFile + @"\Error.txt";
            try
            {
                System.IO.File.WriteAllText(errorFilePath, ErrorText);
            }
            catch (Exception ex)
            {
                outputTextbox.Text = "Error Writing Error File: " + ex.Message;
                return;
            }
            //start py script.
            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = "py";
            // The script gets the error file, the elf file and the map file, in that order, and
            // each path is quoted so spaces survive.
            start.Arguments = "\"" + shellFile + PathToPyModule + "\" \"" + errorFilePath + "\" \"" + elfFile + "\" \"" + mapFile + "\"";
            // Redirecting stdout and stderr requires UseShellExecute to be false.
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.CreateNoWindow = true;
            Process pyProcess;
            try
            {
                pyProcess = Process.Start(start);
            }
            catch (Exception ex)
            {
                outputTextbox.Text = "Error Starting Process: " + ex.Message;
                return;
            }
            System.Threading.Tasks.Task<string> errorResult;
            try
            {
                // Stderr is read alongside stdout, so a script that fills the stderr pipe first
                // cannot stall. ReadToEnd blocks the UI thread until the script closes stdout.
                errorResult = pyProcess.StandardError.ReadToEndAsync();
                outputTextbox.Text = pyProcess.StandardOutput.ReadToEnd();
            }
            catch (Exception ex)
            {
                outputTextbox.Text = "Error Reading Output: " + ex.Message;
                pyProcess.Dispose();
                return;
            }
            // Stderr is shown only when stdout was empty. GetResult waits for the async read to
            // finish.
            if (outputTextbox.Text == "")
            {
                try
                {
                    outputTextbox.Text = errorResult.GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    outputTextbox.Text = "Error Reading Error: " + ex.Message;
                    pyProcess.Dispose();
                    return;
                }
            }
            if (outputTextbox.Text == "")
            {
                outputTextbox.Text = "Error: Process finished without giving output.";
            }
            pyProcess.Dispose();

        }

        private void fetchWarningsBtn_Click(object sender, EventArgs e)
        {
            outputTextbox.Text = "The Folder Path should be pointed to the Build Folder, containing the .bin and compile time files.\r\n" +
                                 @"The program will look for a -SHELL folder, to grab the crash script from";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Controls use fixed pixel positions, and AutoScaleMode.None turns off DPI scaling. The
        /// anchors let the output box grow with the form and keep the help button at its right
        /// edge.
        /// </summary>
        private void InitializeComponent()
        {
            this.folderPathBtn = new Button();
            this.outputTextbox = new TextBox();
            this.generateResultsBtn = new Button();
            this.folderPathTextbox = new TextBox();
            this.crashFolderDialog = new FolderBrowserDialog();
            this.fetchWarningsBtn = new Button();
            this.SuspendLayout();
            // 
            // folderPathBtn
            // 
            this.folderPathBtn.Location = new Point(12, 12);
            this.folderPathBtn.Name = "folderPathBtn";
            this.folderPathBtn.Size = new Size(146, 23);
            this.folderPathBtn.TabIndex = 0;
            this.folderPathBtn.Text = "Set Crash Folder Path";
            this.folderPathBtn.UseVisualStyleBackColor = true;
            this.folderPathBtn.Click += new EventHandler(this.folderPathBtn_Click);
            // 
            // outputTextbox
            // 
            this.outputTextbox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.outputTextbox.Location = new Point(12, 78);
            this.outputTextbox.Multiline = true;
            this.outputTextbox.Name = "outputTextbox";
            this.outputTextbox.ReadOnly = true;
            this.outputTextbox.Size = new Size(385, 243);
            this.outputTextbox.TabIndex = 1;
            // 
            // generateResultsBtn
            // 
            this.generateResultsBtn.Location = new Point(12, 41);
            this.generateResultsBtn.Name = "generateResultsBtn";
            this.generateResultsBtn.Size = new Size(146, 23);
            this.generateResultsBtn.TabIndex = 2;
            this.generateResultsBtn.Text = "Generate Results";
            this.generateResultsBtn.UseVisualStyleBackColor = true;
            this.generateResultsBtn.Click += new EventHandler(this.generateResultsBtn_Click);
            // 
            // folderPathTextbox
            // 
            this.folderPathTextbox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.folderPathTextbox.Location = new Point(164, 12);
            this.folderPathTextbox.Name = "folderPathTextbox";
            this.folderPathTextbox.ReadOnly = true;
            this.folderPathTextbox.Size = new Size(233, 22);
            this.folderPathTextbox.TabIndex = 3;
            // 
            // fetchWarningsBtn
            // 
            this.fetchWarningsBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.fetchWarningsBtn.Location = new Point(371, 41);
            this.fetchWarningsBtn.Name = "fetchWarningsBtn";
            this.fetchWarningsBtn.Size = new Size(26, 23);
            this.fetchWarningsBtn.TabIndex = 4;
            this.fetchWarningsBtn.Text = "?";
            this.fetchWarningsBtn.UseVisualStyleBackColor = true;
            this.fetchWarningsBtn.Click += new EventHandler(this.fetchWarningsBtn_Click);
            // 
            // CrashHelperForm
            // 
            this.AutoScaleMode = AutoScaleMode.None;
            this.ClientSize = new Size(409, 333);
            this.Controls.Add(this.fetchWarningsBtn);
            this.Controls.Add(this.folderPathTextbox);
            this.Controls.Add(this.generateResultsBtn);
            this.Controls.Add(this.outputTextbox);
            this.Controls.Add(this.folderPathBtn);
            this.Font = new Font("Arial", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.Name = "CrashHelperForm";
            this.Text = "CrashHelperForm";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

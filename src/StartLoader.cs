/*
 * Shows a splash form that runs an update-and-launch sequence in numbered steps, driven by two UI
 * timers. timer_Tick counts ticks and, at fixed counts offset by nAdd, stores a step number in
 * nRun. Procesy_Tick takes that number, clears nRun and calls RunProces. The steps copy newer
 * files from a network folder, run AutoFtp and rename staged files, then report errors or flush
 * the cache. After that they start the target program, then close and kill this process. Settings
 * come from Setup.Cfg beside the executable, and command-line arguments override them.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace Loader
{
    public class StartLoader : Form
    {
        /// <summary>
        /// Number of timer ticks since the form started; it is compared with the step thresholds.
        /// </summary>
        private int nTimer;
        /// <summary>
        /// nRun holds a requested step not yet run. nProces is the step now running and acts as a
        /// busy flag. nAdd shifts every threshold and the progress maximum; it is never assigned
        /// here, so it stays zero.
        /// </summary>
        private int nProces, nRun, nAdd;
        /// <summary>
        /// Defaults used when no configuration file exists; LoadVar may replace them.
        /// </summary>
        private string cNetDir = "", cProgDir = "", cNetMask = "", cParam = "/RUN", cProgram = "Program.Exe", cSystem = "System Gartevik";
        #region Komponenty
        private System.ComponentModel.IContainer components;
        private Label label1;
        private Timer timer;
        private Label label2;
        private ProgressBar progressBar1;
        private PictureBox pictureBox1;
        private Timer Procesy;
        #endregion
        public StartLoader(string cPar, string cProg)
        {
            InitializeComponent();
            // Appends the version number to the title set in InitializeComponent.
            Text = Text + " 5.10";
            // Must come before the first SaveLogSys so that the previous run's log is deleted
            // first.
            Tool.InitTool();
            Tool.SaveLogSys("Start programu");
            // With nAdd zero the maximum is 100, so the bar fills at the same tick count that
            // requests step 6.
            progressBar1.Maximum = 100 + nAdd;
            // Runs after the controls exist, because LoadVar may show a message box.
            LoadVar("Setup.Cfg", cPar, cProg);
            Tool.SaveLogSys("Program : " + cProgram);
        }
        #region Procesy_Uruchomieniowe
        /// <summary>
        /// Runs one step of the sequence; a number outside 1 to 6 does nothing. Steps depend on
        /// shared Tool flags: steps 1 and 2 set lError and lUpdate, and step 3 reads them.
        /// </summary>
        public void RunProces(int nStep)
        {
            if (nStep == 1)
            {
                // The copy target is the current directory. This replaces any cProgDir read from
                // the configuration.
                cProgDir = System.IO.Directory.GetCurrentDirectory() + "\\";
                // Does nothing unless the network directory and target directory are both
                // non-empty and exist.
                Tool.CheckDll(cNetDir, cProgDir, cNetMask, label2);
            }
            else if (nStep == 2)
            {
                Tool.SetLabel(label2, "Kontrola aktualizacji programu");
                // The update program runs only when both AutoFtp.Exe and Mobile.Dat are in the
                // current directory.
                if (System.IO.File.Exists("AutoFtp.Exe"))
                {
                    // Uruchom nowoczesny system updatów AutoFtp.Exe
                    if (System.IO.File.Exists("Mobile.Dat"))
                    {
                        // Passing AutoFtp.Dat as the wait file makes Uruchom block until that file
                        // can be deleted.
                        Tool.Uruchom("Kontrola aktualizacji systemu", "AutoFtp.Exe", "", "AutoFtp.Dat", label2);
                        // Renames staged files by replacing the last character, for example
                        // Foo.Dl_ becomes Foo.Dll and Bar.Ex_ becomes Bar.Exe.
                        Tool.CheckNewDll("DLL", "*.Dl_", "l", label2);
                        Tool.CheckNewDll("EXE", "*.Ex_", "e", label2);
                    }
                }
            }
            else if (nStep == 3)
            {
                // Failed copies in CheckDll and CheckNewDll set lError. When it is set, the cache
                // step is skipped.
                if (Tool.lError)
                {
                    MessageBox.Show("Wystąpiły błędy aktualizacji programu !");
                }
                else
                {
                    // The cache flush runs only when at least one file was actually copied.
                    if (Tool.lUpdate)
                    {
                        Tool.SetLabel(label2, "Aktualizacja zakończona pomyślnie...");
                        Tool.ClearCache();
                    }
                }
            }
            else if (nStep == 4)
            {
                // Uruchom program
                Tool.SetLabel(label2, "Uruchomienie programu");
                // A configuration file with an empty cParam entry would otherwise start the
                // program with no argument.
                if (cParam == "")
                {
                    cParam = "/RUN";
                }
                // Uruchom program po aktualizacji
                Tool.Uruchom(cSystem, cProgram, cParam, "", label2);
            }
            else if (nStep == 5)
            {
                // Zakończ program
                Tool.SetLabel(label2, "Wyjście programu");
                // The log entry is written before Kill, because Kill ends the process at once.
                Close();
                Application.Exit();
                Tool.SaveLogSys("Program zakonczony");
                Process.GetCurrentProcess().Kill();
            }
            else if (nStep == 6)
            {
                // Zakończ program
                Close();
                // Same as step 5 but without the label text or log entry.
                Application.Exit();
                Process.GetCurrentProcess().Kill();
            }
        }

        /// <summary>
        /// Each tick advances the bar and, at exact tick counts, requests the next step. With nAdd
        /// zero, steps 1 to 6 are requested at ticks 2, 10, 15, 20, 80 and 100. Equality tests make
        /// each step requested only once.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            // Odliczaj czas od uruchomienia programu
            nTimer++;
            progressBar1.Increment(1);
            progressBar1.Update();
            if (nTimer == (nAdd + 2))
            {
                nRun = 1;
            }
            if (nTimer == (nAdd + 10))
            {
                nRun = 2;
            }
            if (nTimer == (nAdd + 15))
            {
                nRun = 3;
            }
            if (nTimer == (nAdd + 20))
            {
                nRun = 4;
            }
            if (nTimer == (nAdd + 80))
            {
                nRun = 5;
            }
            if (nTimer == (nAdd + 100))
            {
                nRun = 6;
            }
        }

        /// <summary>
        /// Builds the settings in order of precedence: field defaults, then Setup.Cfg from the
        /// startup folder, then cPar for the parameter and cProg for the program name.
        /// </summary>
        private void LoadVar(string cFile, string cPar, string cProg)
        {
            // Wyszukaj plik konfiguracyjny
            if (System.IO.File.Exists(Application.StartupPath + "\\" + cFile))
            {
                try
                {
                    // Załaduj zmienne
                    string cPath = "";
                    cPath = Application.StartupPath;
                    cFile = cPath + "\\" + cFile;
                    Ini.IniFile oIni = new Ini.IniFile(cFile);
                    cNetDir = oIni.IniReadValue("Load", "cNetDir");
                    cProgDir = oIni.IniReadValue("Load", "cProgDir");
                    cNetMask = oIni.IniReadValue("Load", "cNetMask");
                    cParam = oIni.IniReadValue("Load", "cParam");
                    // A non-empty command-line parameter replaces the configured one.
                    if (cPar != "")
                    {
                        cParam = cPar;
                    }
                    // An empty target directory falls back to the startup folder.
                    if (cProgDir == "")
                    {
                        cProgDir = cPath + "\\";
                    }
                    cProgram = oIni.IniReadValue("Load", "cProgram");
                    cSystem = oIni.IniReadValue("Load", "cSystem");
                    // Only when a network directory is configured, the "(C)" marker is removed
                    // from every value and the value is trimmed. For example, "Program.Exe (C)"
                    // becomes "Program.Exe".
                    if (!(cNetDir == ""))
                    {
                        cNetDir = cNetDir.Replace("(C)", "").Trim();
                        cProgDir = cProgDir.Replace("(C)", "").Trim();
                        cNetMask = cNetMask.Replace("(C)", "").Trim();
                        cParam = cParam.Replace("(C)", "").Trim();
                        cProgram = cProgram.Replace("(C)", "").Trim();
                        cSystem = cSystem.Replace("(C)", "").Trim();
                    }
                }
                catch
                {
                    // Nadaj wartości domyślne
                    cNetDir = "";
                    cProgDir = "";
                    cNetMask = "";
                    if (cPar != "")
                    {
                        cParam = cPar;
                    }
                    else
                    {
                        cParam = "/RUN";
                    }
                    cProgram = "Program.Exe";
                    cSystem = "System Gartevik";
                    MessageBox.Show("Brak możliwości załadowania parametrów pliku konfiguracyjnego.");
                }
            }
            else
            {
                // Without a configuration file only cParam is set; the other fields keep their
                // initial values.
                if (cPar != "")
                {
                    cParam = cPar;
                }
                else
                {
                    cParam = "/RUN";
                }
            }
            // A non-empty program name from the command line overrides both the configuration and
            // the default.
            if (cProg != "")
            {
                cProgram = cProg;
            }
        }
        #endregion

        /// <summary>
        /// nProces stays non-zero while a step runs. A tick that arrives in that time, for example
        /// while a message box is open, therefore leaves nRun untouched for a later tick.
        /// </summary>
        private void Procesy_Tick(object sender, EventArgs e)
        {
            if (nRun > 0 && nProces == 0)
            {
                nProces = nRun;
                nRun = 0;
                RunProces(nProces);
                nProces = 0;
            }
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
        /// Both timers are enabled here, so the sequence starts as soon as the message loop runs.
        /// Neither sets Interval, so both use the WinForms default of 100 ms.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Loader.StartLoader));
            this.label1 = new System.Windows.Forms.Label();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.label2 = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.Procesy = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(9, 161);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(77, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Proszę czekać";
            // 
            // timer
            // 
            this.timer.Enabled = true;
            this.timer.Tick += new System.EventHandler(this.timer_Tick);
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(92, 161);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(468, 13);
            this.label2.TabIndex = 1;
            this.label2.Text = "Trwa uruchamianie programu";
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(9, 177);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(551, 23);
            this.progressBar1.TabIndex = 2;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::Loader.Properties.Resources.Logo_Gartevik_przezroczyste2;
            this.pictureBox1.Location = new System.Drawing.Point(77, 12);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(395, 146);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabIndex = 3;
            this.pictureBox1.TabStop = false;
            // 
            // Procesy
            // 
            this.Procesy.Enabled = true;
            this.Procesy.Tick += new System.EventHandler(this.Procesy_Tick);
            // 
            // StartLoader
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(576, 215);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "StartLoader";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Loader Gartevik ver.";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

/*
 * Provides static helpers shared by the loader form: logging to loader.log, copying newer files
 * from a network folder, renaming staged update files, starting an external program, and updating
 * a status label. The copy routines set lError and lUpdate, and the form reads them later to
 * choose between an error message and a cache flush. Relative file names resolve against the
 * current directory, which is also where staged files are looked for.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Loader
{
    static class Tool
    {
        /// <summary>
        /// Cleared when the old log cannot be deleted, after which SaveLogSys writes nothing for
        /// the rest of the run.
        /// </summary>
        private static bool lLog = true; 
        /// <summary>
        /// lError and lUpdate are only ever set to true here, so once set they stay set for the
        /// whole run.
        /// </summary>
        public static bool lError;
        public static bool lUpdate;
        #region GoodPractice
        /// <summary>
        /// Raw FileOptions value combined with WriteThrough when CopyBinaryFile opens its output
        /// stream.
        /// </summary>
        const FileOptions FileFlagNoBuffering = (FileOptions)0x20000000;
        /// <summary>
        /// Copies in 10 240-byte blocks and returns false only when the source is missing. A read
        /// shorter than a full block ends the loop.
        /// </summary>
        private static bool CopyBinaryFile(string srcfilename, string destfilename)
        {
            if (!File.Exists(srcfilename))
            {
                System.Console.WriteLine("Could not find the Source file");
                return false;
            }

            FileStream inputStream = File.Open(srcfilename, FileMode.Open);
            FileStream outStream = new FileStream(destfilename, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough | FileFlagNoBuffering);
            BinaryReader myReader = new BinaryReader(inputStream);
            byte[] myData = new byte[10 * 1024];
            int myBytesRead;
            while (true)
            {
                myData = new byte[10 * 1024];
                myBytesRead = myReader.Read(myData, 0, 10 * 1024);
                if (myBytesRead <= 0)
                    break;
                outStream.Write(myData, 0, myBytesRead);
                if (myBytesRead < 10 * 1024)
                    break;
            }
            myReader.Close();
            outStream.Close();

            return true;
        }
        /// <summary>
        /// Same block loop as CopyBinaryFile, using 1 024-character blocks through StreamReader and
        /// StreamWriter.
        /// </summary>
        private static bool CopyTextFile(string srcfilename, string destfilename)
        {
            if (!File.Exists(srcfilename))
            {
                System.Console.WriteLine("Could not find the Source file");
                return false;
            }

            StreamReader inputStream = new StreamReader(srcfilename);
            StreamWriter outStream = new StreamWriter(destfilename);
            char[] myData;
            int myBytesRead;
            while (true)
            {
                myData = new char[1 * 1024];
                myBytesRead = inputStream.Read(myData, 0, 1 * 1024);
                if (myBytesRead <= 0)
                    break;
                outStream.Write(myData, 0, myBytesRead);
                if (myBytesRead < 1 * 1024)
                    break;
            }
            inputStream.Close();
            outStream.Close();
            return true;
        }
        #endregion
        /// <summary>
        /// Removes the previous run's log so that each run starts a fresh file. If the delete
        /// fails, logging is switched off rather than appending to the old file.
        /// </summary>
        public static void InitTool()
        {
            if (File.Exists("loader.log"))
            {
                try
                {
                    File.Delete("loader.log");
                }
                catch
                {
                    lLog = false;
                }
            }
        }
        public static void SaveLogSys(string cText)
        {
            StreamWriter sw;
            if (lLog)
            {
                try
                {
                    // Each call opens and closes the file, so entries already written
                    // survive the final Kill.
                    FileStream fs = new FileStream("loader.log", FileMode.Append);
                    sw = new StreamWriter(fs);
                    sw.WriteLine(cText);
                    sw.Close();
                }
                catch
                {
                    // A failed write shows the text in a message box instead of throwing to the
                    // caller.
                    MessageBox.Show("Brak możliwości zapisu logu systemowego. /" + cText + "/");
                }
            }
        }

        /// <summary>
        /// Returns true when the target is missing or its last write time is earlier than the
        /// source's. For example, a target written at 10:00 and a source at 10:05 gives true; equal
        /// times give false.
        /// </summary>
        public static bool Plik2Copy(System.IO.FileInfo cSource, string cTarget)
        {
            bool lCopy;
            lCopy = false;
            System.IO.FileInfo fapp = new FileInfo(cTarget);
            if (fapp.Exists)
            {
                if (fapp.LastWriteTime < cSource.LastWriteTime)
                {
                    lCopy = true;
                }
            }
            else
            {
                lCopy = true;
            }
            return lCopy;
        }

        /// <summary>
        /// Finds files matching cMask in the current directory and copies each one to a name with
        /// its last character replaced by cLit. The staged source is deleted only after the copy
        /// succeeds.
        /// </summary>
        public static void CheckNewDll(string cTyp, string cMask, string cLit, Label oLabel)
        {
            SetLabel(oLabel, "Kontrola nowych komponentów");
            string cTarg;
            cTarg = "";
            DirectoryInfo dirInfo = new DirectoryInfo(Directory.GetCurrentDirectory());
            foreach (FileInfo file in dirInfo.GetFiles(cMask))
            {
                cTarg = file.Name;
                cTarg = cTarg.Substring(0, cTarg.Length - 1) + cLit;
                SetLabel(oLabel, "Rejestracja nowej biblioteki : " + file.Name);
                SaveLogSys(cTyp + " : " + file.Name + " -> " + cTarg);
                // If deleting the old target fails, this is only logged. CopyTo without overwrite
                // then throws because the target still exists, so the file is counted as an error.
                if (File.Exists(cTarg))
                {
                    try
                    {
                        File.Delete(cTarg);
                    }
                    catch
                    {
                        SaveLogSys("Bład kasowania pliku : " + cTarg);
                    }
                }
                try
                {
                    file.CopyTo(cTarg);
                    lUpdate = true;
                }
                catch
                {
                    // A failed copy marks the update as failed and keeps the source file.
                    lError = true;
                    MessageBox.Show("Błąd kopiowania pliku " + file.Name + " !");
                    continue;
                }
                try
                {
                    // Uses the bare name, which resolves to the same current directory that was
                    // scanned.
                    File.Delete(file.Name);
                }
                catch
                {
                    MessageBox.Show("Błąd kasowania pliku " + file.Name + " !");
                }
            }
        }

        /// <summary>
        /// Waits 2 s, creates a file under a new random name and seeks to 10 485 760 before writing
        /// one byte, so its length is 10 485 761 bytes. It then waits 2 s again and deletes the
        /// file. CreateNew throws if the name already exists.
        /// </summary>
        public static void ClearCache()
        {
            const int one_megabyte = 1024 * 1024; // One megabyte
            const int ten_megabytes = one_megabyte * 10; // Ten megabytes
            System.Threading.Thread.Sleep(2000);
            // Czyszczenie cache po kopiowaniu
            string cFileName = "l" + Guid.NewGuid().ToString() + ".dll";

            // Create a 10 meg file
            FileStream fs = new FileStream(cFileName, System.IO.FileMode.CreateNew);
            fs.Seek(ten_megabytes, System.IO.SeekOrigin.Begin);
            fs.WriteByte(0);
            fs.Close();

            System.Threading.Thread.Sleep(2000);
            // Delete the file
            File.Delete(cFileName);
        }
        public static void CheckDll(string cNetDir, string cProgDir, string cNetMask, Label oLabel)
        {
            // The non-short-circuit & evaluates all four checks; copying proceeds only when all
            // are true.
            if (!(cNetDir == "") & !(cProgDir == "") & Directory.Exists(cNetDir) & Directory.Exists(cProgDir))
            {
                SetLabel(oLabel, "Kontrola komponentów");
                System.IO.DirectoryInfo dSrc = new DirectoryInfo(cNetDir);
                System.IO.DirectoryInfo dTar = new DirectoryInfo(cProgDir);
                char[] charSeparators = { ' ', ',', ':' };
                string[] result;
                string cTarg;
                // The mask may list several patterns separated by spaces, commas or colons; for
                // example "*.dll,*.exe" searches twice.
                result = cNetMask.Split(charSeparators);
                for (int i = 0; i < result.Length; i++)
                {
                    foreach (FileInfo file in dSrc.GetFiles(result[i]))
                    {
                        // Pomiń programy loader
                        if (!(file.Name.ToUpper() == "LOADER.EXE"))
                        {
                            // Sprawdź datę modyfikacji lub istnieje 
                            // Jeżeli istneje to usuń i kopiuj
                            cTarg = Path.Combine(dTar.FullName, file.Name);
                            // Only files that Plik2Copy reports as newer, or missing from the
                            // target, are copied.
                            if ((file.Exists) & (Plik2Copy(file, cTarg)))
                            {
                                SaveLogSys("Copy : " + file.Name + "->" + cTarg);
                                SetLabel(oLabel, "Rejestracja nowej biblioteki : " + file.Name);
                                if (File.Exists(cTarg))
                                {
                                    try
                                    {
                                        File.Delete(cTarg);
                                    }
                                    catch
                                    {
                                        SaveLogSys("Bład kasowania pliku : " + cTarg);
                                    }
                                }
                                try
                                {
                                    file.CopyTo(cTarg);
                                    lUpdate = true;
                                }
                                catch
                                {
                                    // Unlike CheckNewDll, a failed copy here is only flagged, with
                                    // no message box.
                                    lError = true;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts cProgram if the file exists. When cWaitFor is set, this waits 5 s, then keeps
        /// trying to delete that file until it is gone, sleeping 2 s after each failed attempt. All
        /// of this blocks the calling UI thread.
        /// </summary>
        public static void Uruchom(string cSystem, string cProgram, string cParam, string cWaitFor, Label oLabel)
        {
            if (System.IO.File.Exists(cProgram))
            {
                SetLabel(oLabel, "Uruchamiam " + cSystem);
                System.Diagnostics.Process myProcess = new System.Diagnostics.Process();
                //to set the process to start without events registered
                myProcess.EnableRaisingEvents = false;
                myProcess.StartInfo.FileName = cProgram;
                // Pads the arguments with spaces, so "/RUN" is passed as " /RUN ".
                myProcess.StartInfo.Arguments = " " + cParam + " ";
                SaveLogSys("Uruchamiam program " + myProcess.StartInfo.FileName);
                try
                {
                    myProcess.Start();
                    SaveLogSys("Program uruchomiony");
                    if (!(cWaitFor == ""))
                    {
                        System.Threading.Thread.Sleep(5000);
                        while (System.IO.File.Exists(cWaitFor))
                        {
                            try
                            {
                                System.IO.File.Delete(cWaitFor);
                            }
                            catch
                            {
                                System.Threading.Thread.Sleep(2000);
                            }
                        }
                    }
                }
                catch
                {
                    MessageBox.Show("Wystąpił błąd podczas uruchomienia : " + cSystem + " !");
                }
                // Disposing releases only this handle; the started program keeps running.
                myProcess.Dispose();
            }
            else
            {
                // An empty system name suppresses the missing-program message.
                if (!(cSystem == ""))
                {
                    MessageBox.Show("Brak możliwości uruchomienia : " + cSystem + ". Brak pliku głównego programu /" + cProgram + "/.");
                }
            }
        }

        /// <summary>
        /// Update repaints the label at once, because callers block the UI thread before the
        /// message loop can repaint it.
        /// </summary>
        public static void SetLabel(Label oLabel, string cText)
        {
            oLabel.Text = cText;
            oLabel.Update();
        }
    }
}

/*
 * Handles hot-folder file events for a single task. Only adds and changes do any work, and what
 * happens depends on the file extension. A PDF file name is passed to an external tool, and the
 * run waits until that tool exits. An XML file is copied into a repository tree built from parts
 * of its name. IOException escapes to the caller, but every other exception is logged and
 * swallowed.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace GenericHotFolder
{
    public class Plugin : IPlugin
    {
        private NLog.Logger _log;
        private string _url;
        private string _inputPath;
        private string _outputPath;
        public bool OnStart(TaskConfiguration taskConfiguration, NLog.Logger logger)
        {
            // The logger passed in is ignored; this log is named after the task Id, so each task's
            // entries can be told apart.
            _log = NLog.LogManager.GetLogger(taskConfiguration.Id);

            return true;
        }

        public void OnStop()
        {
        }

        public void OnAdd(string fileName)
        {
            try
            {
                ProcessFile(fileName);
            }
            catch (IOException)
            {
                // Only I/O failures, such as a file still being written, propagate. Parse errors
                // from odd file names stay here.
                throw;
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
            }
        }

        public void OnChange(string fileName)
        {
            try
            {
                ProcessFile(fileName);
            }
            catch (IOException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _log.Error(ex.ToString());
            }
        }

        public void OnDelete(string fileName)
        {
        }

        public void OnRename(string oldFileName, string newFileName)
        {
        }

        private void ProcessFile(string fileName)
        {
            _log.Info("Processing file: '{0}'", fileName);

            // The extension is lowercased before comparing, so ".PDF" also matches.
            if (Path.GetExtension(fileName).ToLower().Equals(".pdf"))
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.UseShellExecute = false;
                psi.WorkingDirectory = @"G:\Kiosque\KiosqueTools";
                psi.FileName = @"G:\Kiosque\KiosqueTools\kiosquetools.exe";
                // Only the bare file name is passed, with no directory, and it is quoted so that
                // spaces survive.
                psi.Arguments = "-add \"" + Path.GetFileName(fileName) + "\"";
                using (Process process = Process.Start(psi))
                {
                    process.WaitForExit();
                }
            }
            else if (Path.GetExtension(fileName).ToLower().Equals(".xml"))
            {
                String repositoryPath = @"G:\Kiosque\Repository";
                // A name such as "AB_20240115.xml" gives "AB" here and "20240115" below, and is
                // copied to Repository\AB\2024\01\AB_20240115.xml.
                String titreId = Path.GetFileName(fileName).Split(new char[] { '_' })[0];
                // If the name has no underscore, index 1 throws. A date part shorter than six
                // characters makes Substring throw. Both are logged by the callers.
                String issueDate = Path.GetFileNameWithoutExtension(fileName).Split(new char[] { '_' })[1];
                repositoryPath = Path.Combine(repositoryPath, titreId, issueDate.Substring(0, 4), issueDate.Substring(4, 2), Path.GetFileName(fileName));
                if (!Directory.Exists(Path.GetDirectoryName(repositoryPath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(repositoryPath));
                }
                // Passing true overwrites an existing copy, so a changed file replaces the earlier
                // one.
                File.Copy(fileName, repositoryPath, true);
            }
        }
    }
}

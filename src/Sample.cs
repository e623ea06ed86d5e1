/*
 * Logs each file add, delete, change and rename reported through the IPlugin callbacks at Info
 * level, prefixed with the task id, once OnStart has stored the logger and task settings those
 * callbacks rely on.
 */
using System;

namespace GenericHotFolder
{
    public class Sample : IPlugin
    {
        private string MapSource;
        private NLog.Logger log;
        private string id;
        private TaskConfiguration _taskConfiguration;

        /// <summary>
        /// Must be called before any other callback, since each of them dereferences log; this
        /// method always returns true.
        /// </summary>
        public bool OnStart(TaskConfiguration taskConfiguration, NLog.Logger logger)
        {
            _taskConfiguration = taskConfiguration;
            MapSource = _taskConfiguration.Path;
            id = _taskConfiguration.Id;
            log = logger;
            return true;
        }

        public void OnStop()
        {
            log.Info("End process");
        }

        public void OnAdd(string fileName)
        {
            // Errors raised while logging are caught and logged as errors instead of being passed
            // back to the caller.
            try
            {
                log.Info(id + " : Fichier ajouté " + fileName);
            }
            catch (Exception exception)
            {
                // Passes the exception object itself, while the other handlers log its ToString
                // text.
                log.Error(exception);
            }
        }

        public void OnDelete(string fileName)
        {
            try
            {
                log.Info(id + " : Fichier supprimé " + fileName);
            }
            catch (Exception exception)
            {
                log.Error(exception.ToString());
            }
        }

        public void OnChange(string fileName)
        {
            try
            {
                log.Info(id + " : Fichier modifié " + fileName);
            }
            catch (Exception exception)
            {
                log.Error(exception.ToString());
            }
        }

        public void OnRename(string oldFileName, string newFileName)
        {
            try
            {
                // Example: id "A", "x.txt" and "y.txt" give "A : Fichier renommé x.txt en y.txt".
                log.Info(id + " : Fichier renommé " + oldFileName + " en " + newFileName);
            }
            catch (Exception exception)
            {
                log.Error(exception.ToString());
            }
        }
    }
}

using System;

namespace GenericHotFolder
{
    /// <summary>
    /// A plug-in of a task: started once, then handed the file events of the task's folder.
    /// </summary>
    public interface IPlugin
    {
        /// <summary>
        /// Returns false when the plug-in can't run; it then gets no event.
        /// </summary>
        bool OnStart(TaskConfiguration taskConfiguration, NLog.Logger logger);

        void OnStop();

        void OnAdd(string fileName);

        void OnDelete(string fileName);

        void OnChange(string fileName);

        void OnRename(string oldFileName, string newFileName);
    }
}

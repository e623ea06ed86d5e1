using System;
using System.Collections.Generic;
using System.Configuration;

namespace GenericHotFolder
{
    public class Program
    {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Starts every task of the tasks section, then stops them all when Enter is pressed.
        /// </summary>
        public static void Main(string[] args)
        {
            List<TaskRunner> runners = StartTasks((TasksConfiguration)ConfigurationManager.GetSection("tasks"));
            Console.ReadLine();
            foreach (TaskRunner runner in runners)
                runner.Stop();
        }

        /// <summary>
        /// A task that fails to start is logged and left out; the others run.
        /// </summary>
        public static List<TaskRunner> StartTasks(TasksConfiguration tasksConfiguration)
        {
            List<TaskRunner> runners = new List<TaskRunner>();
            foreach (TaskConfiguration taskConfiguration in tasksConfiguration.Tasks)
            {
                try
                {
                    TaskRunner runner = new TaskRunner(taskConfiguration, tasksConfiguration.Assemblies, log);
                    runner.Start();
                    runners.Add(runner);
                    log.Info(taskConfiguration.Id + " : started on " + taskConfiguration.Path);
                }
                catch (Exception exception)
                {
                    log.Error(taskConfiguration.Id + " : not started, " + exception);
                }
            }
            return runners;
        }
    }
}

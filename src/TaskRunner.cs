/*
 * Turns the configuration of one hot-folder task into running plug-ins. The constructor resolves
 * assembly paths, then Start loads plug-in types from those assemblies and from compiled scripts,
 * keeps those whose OnStart answers true, and wires a FileSystemWatcher to Post. Post either
 * chains each event onto one continuation or queues it on the thread pool. Handle gives each event
 * to every started plug-in in turn through Call, which runs it under the configured identity and
 * turns exceptions into log entries. Start must run before Stop, which disposes the watcher and
 * stops the plug-ins.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace GenericHotFolder
{
    /// <summary>
    /// Runs one task: loads its plug-ins, watches its folder and hands them the file events.
    /// </summary>
    public class TaskRunner
    {
        private readonly TaskConfiguration _taskConfiguration;
        private readonly List<String> _assemblies = new List<String>();
        private readonly NLog.Logger _log;
        /// <summary>
        /// Holds only plug-ins whose OnStart returned true; Post also locks on it to chain ordered
        /// events.
        /// </summary>
        private readonly List<IPlugin> _plugins = new List<IPlugin>();
        /// <summary>
        /// Tail of the ordered event chain; starting from a completed task lets the first
        /// continuation run at once.
        /// </summary>
        private System.Threading.Tasks.Task _lastEvent = System.Threading.Tasks.Task.FromResult(0);
        /// <summary>
        /// Assigned by Start, so Stop needs Start to have reached its first line.
        /// </summary>
        private FileSystemWatcher _watcher;

        /// <summary>
        /// The task's assemblies are the shared ones, then its own, relative to the program's folder.
        /// </summary>
        public TaskRunner(TaskConfiguration taskConfiguration, List<String> sharedAssemblies, NLog.Logger logger)
        {
            _taskConfiguration = taskConfiguration;
            _log = logger;
            String folder = AppDomain.CurrentDomain.BaseDirectory;
            // Shared assemblies come first, so their types are instantiated before the task's own;
            // a null list on either side is skipped. Path.Combine keeps an absolute entry as it
            // is, and a relative one such as Sample.dll becomes the base folder plus Sample.dll.
            foreach (List<String> assemblies in new[] { sharedAssemblies, taskConfiguration.Assemblies })
                if (assemblies != null)
                    _assemblies.AddRange(assemblies.Select(assembly => Path.Combine(folder, assembly)));
        }

        public void Start()
        {
            // The scan on start below uses the same filter, so both see the same files.
            String filter = _taskConfiguration.Filter ?? "*.*";
            _watcher = new FileSystemWatcher(_taskConfiguration.Path, filter);
            _watcher.IncludeSubdirectories = _taskConfiguration.Recursive;

            // A failure to load an assembly or list its types throws out of Start, and StartTasks
            // then logs the task as not started.
            List<Type> types = _assemblies.SelectMany(assembly => Assembly.LoadFrom(assembly).GetTypes()).ToList();
            if (_taskConfiguration.Scripts != null)
                types.AddRange(CompileScripts());
            // Only concrete classes implementing IPlugin are kept, one instance per type, created
            // through the public parameterless constructor.
            foreach (Type type in types.Where(type => typeof(IPlugin).IsAssignableFrom(type) && !type.IsAbstract && !type.IsInterface))
            {
                IPlugin plugin = (IPlugin)Activator.CreateInstance(type);
                bool started = false;
                // If OnStart throws, Call logs it and started stays false, so the plug-in is
                // dropped.
                Call(() => started = plugin.OnStart(_taskConfiguration, _log));
                if (started)
                    _plugins.Add(plugin);
            }

            _watcher.Created += (sender, e) => Post(plugin => plugin.OnAdd(e.FullPath), e.FullPath);
            // A null file name means Handle never retries a delete, since there is no file left to
            // wait for.
            _watcher.Deleted += (sender, e) => Post(plugin => plugin.OnDelete(e.FullPath), null);
            if (_taskConfiguration.NotifyUpdates)
                _watcher.Changed += (sender, e) => Post(plugin => plugin.OnChange(e.FullPath), e.FullPath);
            if (_taskConfiguration.NotifyRename)
                _watcher.Renamed += (sender, e) => Post(plugin => plugin.OnRename(e.OldFullPath, e.FullPath), e.FullPath);
            // Events are raised only once every plug-in has been started, so none sees an event
            // before its OnStart.
            _watcher.EnableRaisingEvents = true;

            if (_taskConfiguration.ScanOnStart)
                foreach (String file in Directory.GetFiles(_taskConfiguration.Path, filter, _taskConfiguration.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                    Post(plugin => plugin.OnAdd(file), file);
        }

        public void Stop()
        {
            // The watcher is disposed first, so no new event is posted while plug-ins stop; events
            // already posted are not awaited.
            _watcher.Dispose();
            foreach (IPlugin plugin in _plugins)
                Call(plugin.OnStop);
        }

        /// <summary>
        /// Compile errors are logged, and then no type comes of the scripts.
        /// </summary>
        private IEnumerable<Type> CompileScripts()
        {
            CompilerParameters parameters = new CompilerParameters { GenerateInMemory = true };
            // Scripts can use System, System.Xml, this program's types and NLog, and below every
            // configured assembly.
            parameters.ReferencedAssemblies.AddRange(new[] { "System.dll", "System.Xml.dll", typeof(IPlugin).Assembly.Location, typeof(NLog.Logger).Assembly.Location });
            parameters.ReferencedAssemblies.AddRange(_assemblies.ToArray());
            CompilerResults results = CodeDomProvider.CreateProvider(_taskConfiguration.Scripts.Language)
                .CompileAssemblyFromSource(parameters, _taskConfiguration.Scripts.Script.ToArray());
            foreach (CompilerError error in results.Errors)
                _log.Log(error.IsWarning ? NLog.LogLevel.Warn : NLog.LogLevel.Error, _taskConfiguration.Id + " : " + error);
            // With errors no type comes back, so the task still starts with the plug-ins of its
            // assemblies alone.
            return results.Errors.HasErrors ? new Type[0] : results.CompiledAssembly.GetTypes();
        }

        /// <summary>
        /// Events are handled one at a time in arrival order when preserveOrder, else on the thread pool.
        /// </summary>
        private void Post(Action<IPlugin> action, String fileName)
        {
            // ContinueWith runs after the previous event whatever its outcome; the lock keeps two
            // watcher threads from chaining onto the same tail and so forking the chain.
            if (_taskConfiguration.PreserveOrder)
                lock (_plugins)
                    _lastEvent = _lastEvent.ContinueWith(previous => Handle(action, fileName));
            else
                ThreadPool.QueueUserWorkItem(state => Handle(action, fileName));
        }

        /// <summary>
        /// A plug-in that throws an IOException gets the event again while the file exists.
        /// </summary>
        private void Handle(Action<IPlugin> action, String fileName)
        {
            // The wait comes before the first attempt too, giving the writer time to finish; on
            // the ordered chain it adds up event after event.
            Thread.Sleep(_taskConfiguration.TimeSleep);
            // Each plug-in retries until it succeeds before the next one gets the event, so a
            // plug-in that keeps throwing IOException while the file exists holds back later
            // plug-ins and, with preserveOrder, every later event.
            foreach (IPlugin plugin in _plugins)
                while (!Call(() => action(plugin)) && fileName != null && File.Exists(fileName))
                    Thread.Sleep(_taskConfiguration.TimeSleep);
        }

        /// <summary>
        /// Calls a plug-in under the task's identity, logs what it throws; false after an IOException.
        /// </summary>
        private bool Call(Action action)
        {
            IdentityConfiguration identity = _taskConfiguration.Identity;
            try
            {
                // A null resource is allowed by using, so with no identity the action runs as the
                // process; otherwise the Impersonator is disposed right after this one call. Its
                // constructor runs inside the try, so its failure is logged like a plug-in's.
                using (identity == null ? null : new Impersonator(identity.Username, identity.Domain, identity.Password))
                    action();
            }
            catch (IOException exception)
            {
                _log.Warn(_taskConfiguration.Id + " : " + exception);
                // Only this case makes Handle try again.
                return false;
            }
            catch (Exception exception)
            {
                // Any other exception counts as handled, so the event is not retried.
                _log.Error(_taskConfiguration.Id + " : " + exception);
            }
            return true;
        }
    }
}

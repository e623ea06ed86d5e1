/*
 * Runs hot-folder tasks end to end on a temporary folder. Each test builds tasks XML, starts it
 * through Program.StartTasks, drops files and polls the captured log or the file system until the
 * expected effect appears. NLog writes into an in-memory queue set up by the constructor, and
 * Dispose stops every runner still listed before deleting the folder. Plug-ins come from the
 * Sample and Kiosque assemblies or from a C# script whose START and CHECK placeholders a test can
 * replace. Commands go through /bin/sh, so the tests need a Unix-like host.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using NLog.Config;
using NLog.Targets;
using Xunit;

// Impersonation switches the uid of the whole process, so no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GenericHotFolder
{
    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so every test gets its
    /// own folder, log queue and runners.
    /// </summary>
    public class TaskRunnerTests : IDisposable
    {
        // A script plug-in that copies each added file to file.done, after CHECK.
        private const string Script = "<scripts language='CSharp'><script><![CDATA[public class P : GenericHotFolder.IPlugin {"
            + " public bool OnStart(GenericHotFolder.TaskConfiguration t, NLog.Logger l) { return START; }"
            + " public void OnAdd(string f) { CHECK System.IO.File.Copy(f, f + \".done\"); } public void OnStop() { }"
            + " public void OnDelete(string f) { } public void OnChange(string f) { } public void OnRename(string o, string n) { } }]]></script></scripts>";
        /// <summary>
        /// Limiting the task to *.txt means the a.txt.done copies the script writes raise no
        /// further add.
        /// </summary>
        private const string CopyScript = "<filter>*.txt</filter>" + Script;
        /// <summary>
        /// Resolved against the program's folder by TaskRunner.
        /// </summary>
        private const string Sample = "<assemblies><assembly>Sample.dll</assembly></assemblies>";

        /// <summary>
        /// Concurrent because the logging target is called from thread-pool and continuation
        /// threads while the test reads it.
        /// </summary>
        private readonly ConcurrentQueue<string> _log = new ConcurrentQueue<string>();
        /// <summary>
        /// A random name under the temp folder, created as the instance is built.
        /// </summary>
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private List<TaskRunner> _runners = new List<TaskRunner>();

        public TaskRunnerTests()
        {
            // Sends every logger's formatted message to this test's queue, replacing the previous
            // test's target.
            SimpleConfigurator.ConfigureForTargetLogging(new MethodCallTarget("test", (e, parameters) => _log.Enqueue(e.FormattedMessage)));
        }

        public void Dispose()
        {
            // Runners are stopped before the folder goes, so no watcher is left on a deleted path.
            _runners.ForEach(runner => runner.Stop());
            Directory.Delete(_folder, true);
        }

        // Starts tasks as the program does; FOLDER stands for the test's own folder.
        private void Start(string tasks)
        {
            XmlDocument document = new XmlDocument();
            // START and CHECK are filled only where the test left them, e.g. a script already
            // given false keeps false, and CHECK becomes empty.
            document.LoadXml("<tasks>" + tasks.Replace("FOLDER", _folder).Replace("START", "true").Replace("CHECK", "") + "</tasks>");
            // Builds the section from the element as the configuration system would, then starts
            // it exactly as Main does.
            _runners = Program.StartTasks((TasksConfiguration)new TasksHandler().Create(null, null, document.DocumentElement));
        }

        private string Drop(string name)
        {
            // An empty write is enough to raise the creation event.
            File.WriteAllText(Path.Combine(_folder, name), "");
            return Path.Combine(_folder, name);
        }

        private bool Logged(string text) => WaitFor(() => _log.Any(message => message.Contains(text)));

        private static bool WaitFor(Func<bool> condition)
        {
            // Up to 100 polls of 100 ms, about ten seconds, then one last check gives the answer.
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        private static string Shell(string command)
        {
            // The command sits inside double quotes, so callers put paths in single quotes.
            using (Process process = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"" + command + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
                return process.StandardOutput.ReadToEnd().Trim();
        }

        [Theory]
        [InlineData("true")]
        [InlineData("false")]
        public void SampleLogsTheEventsItsTaskAsksFor(string notify)
        {
            // The same value turns both change and rename notices on or off.
            Start("<task id='sample' notifyUpdates='" + notify + "' notifyRename='" + notify + "'><path>FOLDER</path>" + Sample + "</task>");
            string file = Drop("a.txt");
            Assert.True(Logged("sample : Fichier ajouté " + file));
            Thread.Sleep(200);
            File.AppendAllText(file, "b");
            // The move goes through the shell so the watcher sees a rename.
            Shell("mv '" + file + "' '" + file + ".old'");
            File.Delete(file + ".old");
            // A delete is reported for the moved name, which also shows the earlier events have
            // passed.
            Assert.True(Logged("sample : Fichier supprimé " + file + ".old"));
            Thread.Sleep(500);
            // After a further pause, change and rename messages must exist only when the task
            // asked for them.
            Assert.Equal(notify == "true", _log.Any(message => message.Contains("Fichier modifié " + file)));
            Assert.Equal(notify == "true", _log.Any(message => message.Contains("Fichier renommé " + file + " en " + file + ".old")));
            // Stopping here and clearing the list keeps Dispose from stopping this runner again.
            _runners[0].Stop();
            _runners.Clear();
            Assert.True(Logged("End process"));
        }

        [Fact]
        public void ScanOnStartHandsOnTheMatchingFilesAlreadyThere()
        {
            // sub/old.txt needs the recursive scan and matches the filter; old.log matches neither
            // filter nor any expected message.
            Directory.CreateDirectory(Path.Combine(_folder, "sub"));
            string file = Drop("sub/old.txt");
            Drop("old.log");
            Start("<task id='scan' scanOnStart='true' recursive='true'><path>FOLDER</path><filter>*.txt</filter>" + Sample + "</task>");
            Assert.True(Logged("scan : Fichier ajouté " + file));
            Thread.Sleep(300);
            Assert.DoesNotContain(_log, message => message.Contains("old.log"));
        }

        [Fact]
        public void AScriptPlugInGetsTheFilesOfItsTask()
        {
            Start("<task id='script'><path>FOLDER</path>" + CopyScript + "</task>");
            // Drop runs inside the condition, so a.txt is written again on every poll; only the
            // first write creates it.
            Assert.True(WaitFor(() => File.Exists(Drop("a.txt") + ".done")));
        }

        [Fact]
        public void AnIOExceptionHandsTheEventAgainWhileTheFileExists()
        {
            // timeSleep of 100 ms sets both the first wait and the gap between retries.
            Start("<task id='retry' timeSleep='100'><path>FOLDER</path>"
                + CopyScript.Replace("CHECK", "if (!System.IO.File.Exists(f + \".go\")) throw new System.IO.IOException(\"not yet \" + f);") + "</task>");
            string file = Drop("a.txt");
            // The script's IOException is logged, and the event keeps coming back while a.txt
            // exists.
            Assert.True(Logged("not yet " + file));
            // a.txt.go doesn't match *.txt, so it raises no event of its own; the next retry finds
            // it and copies.
            Drop("a.txt.go");
            Assert.True(WaitFor(() => File.Exists(file + ".done")));
        }

        [Fact]
        public void APlugInWhoseOnStartAnswersFalseGetsNoEvent()
        {
            // Sample still logs the add, which proves events flow while the script plug-in, having
            // answered false, gets none.
            Start("<task id='false'><path>FOLDER</path>" + Sample + CopyScript.Replace("START", "false") + "</task>");
            string file = Drop("a.txt");
            Assert.True(Logged("false : Fichier ajouté"));
            Thread.Sleep(300);
            Assert.False(File.Exists(file + ".done"));
        }

        [Fact]
        public void ATaskThatCannotStartOrABrokenScriptIsLoggedAndTheOthersRun()
        {
            Start("<task id='missing'><path>FOLDER/missing</path></task><task id='broken'><path>FOLDER</path>" + Sample
                + "<scripts language='CSharp'><script>public class {</script></scripts></task>");
            Assert.True(Logged("missing : not started"));
            Assert.Contains(_log, message => message.StartsWith("broken : ") && message.Contains("(1,") && message.Contains("error"));
            Drop("a.txt");
            // The broken task still runs with the Sample plug-in.
            Assert.True(Logged("broken : Fichier ajouté"));
        }

        [Fact]
        public void AnIdentityTaskWritesAsItsAccountAndAnUnknownOneIsLogged()
        {
            // Opened to all so the nobody account can write its copy.
            Shell("chmod 777 '" + _folder + "'");
            Start("<task id='nobody'><path>FOLDER</path><identity><username>nobody</username></identity>" + CopyScript + "</task>"
                + "<task id='unknown'><path>FOLDER</path><identity><username>no-such-account</username></identity>" + CopyScript + "</task>");
            // The unknown account fails when its plug-in's OnStart is called, and that plug-in is
            // dropped while the other task runs.
            Assert.True(Logged("unknown : System.ComponentModel.Win32Exception"));
            string file = Drop("a.txt");
            Assert.True(WaitFor(() => File.Exists(file + ".done")));
            Thread.Sleep(300);
            // The copy belongs to the account the task runs as.
            Assert.Equal("nobody", Shell("stat -c %U '" + file + ".done'"));
            // A file written afterwards by the test belongs to the test's user, so the identity
            // lasted only for the call.
            Assert.Equal(Environment.UserName, Shell("stat -c %U '" + Drop("after") + "'"));
        }

        // The build prepares the program's folder, the tests' working folder, with G:/Kiosque.
        [Fact]
        public void KiosqueFilesGoToTheRepositoryAndToKiosqueTools()
        {
            // Output from an earlier run is removed so the checks below see only this run's files.
            if (Directory.Exists("G:/Kiosque/Repository/ABC"))
                Directory.Delete("G:/Kiosque/Repository/ABC", true);
            Start("<task id='kiosque'><path>FOLDER</path><assemblies><assembly>Kiosque.dll</assembly></assemblies></task>");
            Drop("bad.xml");
            // The malformed name must be logged as this exception and, as checked at the end,
            // never reach the repository.
            Assert.True(Logged("IndexOutOfRangeException"));
            Drop("ABC_202403.xml");
            // The pdf is named after the random folder, so its line in the log is unique to this
            // run.
            string pdf = Path.GetFileName(Drop(Path.GetFileName(_folder) + ".pdf"));
            Assert.True(WaitFor(() => File.Exists("G:/Kiosque/Repository/ABC/2024/03/ABC_202403.xml")));
            Assert.True(WaitFor(() => File.Exists("G:/Kiosque/KiosqueTools/kiosquetools.log") && File.ReadAllLines("G:/Kiosque/KiosqueTools/kiosquetools.log").Contains(pdf)));
            Assert.Empty(Directory.GetFiles("G:/Kiosque/Repository", "bad*", SearchOption.AllDirectories));
        }
    }
}

namespace Solution.Cmd.Helper.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml.Linq;

    using Xunit;

    /// <summary>
    /// Runs Solution.Cmd.Helper.exe under mono as a user does, against the stand-in server from
    /// stubs/CrmServer on a free loopback port, with its input redirected: a prompt reads as
    /// declined.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// The "{url}" placeholder is filled in later by Run, RunInTerminal or
        /// LeaveAnUnfinishedImport, so this constant can appear in InlineData attributes, which
        /// accept only compile-time values.
        /// </summary>
        const string Connection = "/crmconnectionstring:Url={url}; Domain=dom; Username=usr; Password=pass";

        /// <summary>
        /// A new Guid per instance keeps the zips, logs and exports of different tests apart, and
        /// Dispose removes the folder with everything in it.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        readonly string url;

        readonly StringBuilder serverOutput = new StringBuilder();

        Process server;

        public JobTests()
        {
            Directory.CreateDirectory(this.folder);

            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            this.url = string.Format("http://127.0.0.1:{0}/org", ((IPEndPoint)free.LocalEndpoint).Port);
            free.Stop();
        }

        public void Dispose()
        {
            this.StopServer();
            Directory.Delete(this.folder, true);
        }

        string ServerOutput
        {
            // The output handler appends from another thread, so both the reads here and the
            // appends take the lock on the same builder.
            get { lock (this.serverOutput) { return this.serverOutput.ToString(); } }
        }

        /// <summary>
        /// The stand-in's lines after the one that says where it serves: a line per request.
        /// </summary>
        string[] ServerRequests
        {
            // Skip(1) drops the "Serving ..." line, and RemoveEmptyEntries drops the empty line
            // that AppendLine adds when the process ends and the handler receives null Data.
            get { return this.ServerOutput.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray(); }
        }

        void StartServer(int pauseMilliseconds = 0)
        {
            this.server = Start("CrmServer.exe", this.url, pauseMilliseconds.ToString());
            this.server.OutputDataReceived += (sender, e) => { lock (this.serverOutput) { this.serverOutput.AppendLine(e.Data); } };
            this.server.BeginOutputReadLine();
            WaitFor(() => this.ServerOutput.Contains("Serving"));
        }

        void StopServer()
        {
            // The check lets Dispose run after a test that never started a server, or after one
            // that has already stopped it, as LosingTheFollowedJobFailsTheOperation does.
            if (this.server != null && !this.server.HasExited)
            {
                this.server.Kill();
                this.server.WaitForExit();
            }
        }

        static Process Start(string program, params string[] args)
        {
            // Each argument is wrapped in double quotes, so a connection string with spaces, such
            // as "Url=...; Domain=dom; ...", reaches the program as one argument.
            ProcessStartInfo start = new ProcessStartInfo("mono", string.Join(" ", new[] { program }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                // Both programs are named by a relative path, so they run from the test assembly's
                // folder.
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };

            Process process = Process.Start(start);
            // Closing the input at once means any read by the tool meets the end of input, which
            // the tool treats as a declined prompt.
            process.StandardInput.Close();
            return process;
        }

        static void WaitFor(Func<bool> condition)
        {
            Stopwatch waited = Stopwatch.StartNew();

            while (!condition())
            {
                // The test fails after 60 seconds rather than looping forever when the awaited
                // output never comes.
                Assert.True(waited.Elapsed < TimeSpan.FromSeconds(60), "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Runs the tool to its end; "{url}" and "{folder}" in an argument stand for the server's
        /// url and this test's folder.
        /// </summary>
        Tuple<int, string> Run(params string[] args)
        {
            Process tool = Start("Solution.Cmd.Helper.exe", args.Select(a => a.Replace("{url}", this.url).Replace("{folder}", this.folder)).ToArray());
            // The output is read asynchronously before the wait, so the tool cannot block on a
            // full output pipe while the test waits for it to exit.
            Task<string> output = tool.StandardOutput.ReadToEndAsync();

            if (!tool.WaitForExit(60000))
            {
                tool.Kill();
            }

            return Tuple.Create(tool.ExitCode, output.Result);
        }

        /// <summary>
        /// Runs the tool in a terminal that script(1) gives it, since a prompt reads keys only from
        /// one, and types the key once the output holds the prompt and atPrompt has run.
        /// </summary>
        Tuple<int, string> RunInTerminal(string prompt, Action atPrompt, string key, params string[] args)
        {
            // The arguments are quoted with single quotes for the shell that script runs;
            // "{folder}" is not replaced here, so callers pass only arguments without it.
            string command = "mono Solution.Cmd.Helper.exe " + string.Join(" ", args.Select(a => "'" + a.Replace("{url}", this.url) + "'"));
            // script's -q suppresses its own messages, -e passes on the child's exit code and -c
            // gives the command; /dev/null throws the typescript away.
            ProcessStartInfo start = new ProcessStartInfo("script", "-qec \"" + command + "\" /dev/null")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // The child then runs with a known terminal type inside the terminal that script
            // provides.
            start.EnvironmentVariables["TERM"] = "xterm";

            StringBuilder output = new StringBuilder();
            Process tool = Process.Start(start);
            tool.OutputDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
            tool.BeginOutputReadLine();
            // The order matters: the prompt must be on screen, then atPrompt runs
            // (FailureAsksToRetry starts the server there), and only then is the key typed.
            WaitFor(() => { lock (output) { return output.ToString().Contains(prompt); } });
            atPrompt();
            tool.StandardInput.Write(key);
            tool.StandardInput.Flush();

            if (!tool.WaitForExit(60000))
            {
                tool.Kill();
            }

            // The wait without a timeout also waits until the redirected output has been read to
            // its end, so the returned text is complete.
            tool.WaitForExit();
            return Tuple.Create(tool.ExitCode, output.ToString());
        }

        /// <summary>
        /// Writes a solution zip: solution.xml naming it, and more entries for the import to step
        /// through.
        /// </summary>
        string WriteSolution(string uniqueName, int entries = 1)
        {
            string path = Path.Combine(this.folder, uniqueName + ".zip");

            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry("solution.xml").Open()))
                {
                    writer.Write("<ImportExportXml><SolutionManifest><UniqueName>{0}</UniqueName><Version>1.0.0.0</Version><Managed>0</Managed></SolutionManifest></ImportExportXml>", uniqueName);
                }

                // The zip holds entries plus one items, with solution.xml counted; for example,
                // entries = 20 gives 21, which ImportPollsTheJob checks.
                for (int i = 0; i < entries; i++)
                {
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(string.Format("part{0}.xml", i)).Open()))
                    {
                        writer.Write("<ImportExportXml />");
                    }
                }
            }

            return path;
        }

        Tuple<int, string> Import(string solutionPath, params string[] more)
        {
            // /noprompt makes a failure end with exit code 1 instead of asking to retry, and the
            // job's results go to import.xml in the test's folder.
            return this.Run(new[] { "/operation:import", Connection, "/solutionfilepath:" + solutionPath, "/logfilepath:{folder}/import.xml", "/noprompt" }.Concat(more).ToArray());
        }

        /// <summary>
        /// The first value of each row is the expected reason and the rest are the arguments. The
        /// server runs, yet Assert.Empty on its requests shows the tool stopped before connecting.
        /// </summary>
        [Theory]
        [InlineData("operation parameter is missing", Connection)]
        [InlineData("crmconnectionstring parameter is missing", "/operation:publish")]
        [InlineData("operation parameter is invalid", "/operation:Publish", Connection)]
        [InlineData("solutionname parameter is missing", "/operation:delete", Connection)]
        [InlineData("solutionname parameter is missing", "/operation:export", Connection, "/solutionfilepath:{folder}/out.zip")]
        [InlineData("solutionfilepath parameter is missing", "/operation:export", Connection, "/solutionname:S")]
        [InlineData("solutionfilepath : folder '{folder}/none/out.zip' does not exist", "/operation:export", Connection, "/solutionname:S", "/solutionfilepath:{folder}/none/out.zip")]
        [InlineData("solutionfilepath parameter is missing", "/operation:import", Connection)]
        [InlineData("solutionfilepath : file '{folder}/none.zip' was not found", "/operation:import", Connection, "/solutionfilepath:{folder}/none.zip")]
        public void InvalidParametersShowTheReasonAndUsageAndExitWithTwo(string reason, params string[] args)
        {
            this.StartServer();

            Tuple<int, string> run = this.Run(args);

            Assert.Equal(2, run.Item1);
            // The reason may name the test's folder, so its placeholder is replaced just as Run
            // replaced it in the arguments.
            Assert.Contains("Invalid command line parameters : " + reason.Replace("{folder}", this.folder), run.Item2);
            Assert.Contains("/operation:value (import, export, delete, publish)", run.Item2);
            Assert.DoesNotContain("Connection to CRM", run.Item2);
            Assert.Empty(this.ServerRequests);
        }

        [Fact]
        public void HeaderShowsTheVersionUnlessHidden()
        {
            this.StartServer();

            Assert.Contains("Solution CommandLine Helper 2015.05.01.1110", this.Run("/operation:publish", Connection).Item2);
            // /hideheader is the only difference between the two runs, so the header's absence
            // comes from that switch alone.
            Assert.DoesNotContain("Solution CommandLine Helper", this.Run("/operation:publish", Connection, "/hideheader").Item2);
        }

        [Fact]
        public void DeclinedConfirmPromptExitsWithThreeBeforeConnecting()
        {
            this.StartServer();

            // The closed input declines the confirmation, so the tool exits with 3 and sends no
            // request.
            Tuple<int, string> run = this.Run("/operation:publish", Connection, "/confirmprompt");

            Assert.Equal(3, run.Item1);
            Assert.Contains("Do you want to continue?", run.Item2);
            Assert.Empty(this.ServerRequests);

            // The same run, with "1" typed in a terminal, goes on to publish.
            Tuple<int, string> one = this.RunInTerminal("Do you want to continue?", () => { }, "1", "/operation:publish", Connection, "/confirmprompt");

            Assert.Equal(0, one.Item1);
            Assert.Contains("published all customizations", this.ServerOutput);
        }

        [Fact]
        public void ConnectionStringWithoutUrlFailsTheOperation()
        {
            this.StartServer();

            // A connection string with no Url makes CrmConnection.Parse throw before any request
            // is sent; the tool reports this as a failed operation, exit code 1.
            Tuple<int, string> run = this.Run("/operation:publish", "/crmconnectionstring:Domain=dom; Username=usr; Password=pass", "/noprompt");

            Assert.Equal(1, run.Item1);
            Assert.Contains("The connection string has no Url", run.Item2);
            Assert.Empty(this.ServerRequests);
        }

        [Fact]
        public void DeleteRemovesTheSolutionByUniqueName()
        {
            this.StartServer();
            Assert.Equal(0, this.Import(this.WriteSolution("Sales")).Item1);

            Tuple<int, string> deleted = this.Run("/operation:delete", Connection, "/solutionname:Sales", "/noprompt");
            // The second delete finds no solution named Sales, so it fails with 1.
            Tuple<int, string> missing = this.Run("/operation:delete", Connection, "/solutionname:Sales", "/noprompt");

            Assert.Equal(0, deleted.Item1);
            Assert.Contains("Deleting solution from CRM ...Done !", deleted.Item2);
            Assert.Equal(1, missing.Item1);
            Assert.Contains("Unable to find solution with name : Sales", missing.Item2);
            Assert.Contains("Delete solution", this.ServerOutput);
        }

        [Fact]
        public void ExportWritesTheZipManagedAndWithTheAskedSettings()
        {
            this.StartServer();
            Assert.Equal(0, this.Import(this.WriteSolution("Sales")).Item1);

            Tuple<int, string> run = this.Run("/operation:export", Connection, "/solutionname:Sales", "/solutionfilepath:{folder}/out.zip", "/managed", "/calendarsettings", "/noprompt");

            Assert.Equal(0, run.Item1);

            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(this.folder, "out.zip")))
            {
                XElement manifest = XElement.Load(zip.GetEntry("solution.xml").Open()).Element("SolutionManifest");

                Assert.Equal("Sales", (string)manifest.Element("UniqueName"));
                Assert.Equal("1", (string)manifest.Element("Managed"));
                // Only the one flag that was asked appears, so flags that were not set do not
                // reach the exported zip.
                Assert.Equal(new[] { "ExportCalendarSettings" }, manifest.Element("ExportSettings").Elements().Select(e => e.Name.LocalName));
            }
        }

        [Fact]
        public void ImportPollsTheJobAndSavesItsResults()
        {
            // A pause of 100 ms over 21 entries keeps the job running for about 2.1 seconds, long
            // enough for the tool to poll it with Retrieve.
            this.StartServer(100);

            Tuple<int, string> run = this.Import(this.WriteSolution("Sales", 20), "/publishworkflows");

            Assert.Equal(0, run.Item1);
            Assert.Contains("Saving solution import log file ...Done !", run.Item2);
            Assert.Contains("Retrieve importjob", this.ServerOutput);

            XElement results = XElement.Load(Path.Combine(this.folder, "import.xml"));
            Assert.Equal("Sales", (string)results.Attribute("solution"));
            Assert.Equal("success", (string)results.Attribute("result"));
            // The 21 entries are the 20 parts plus solution.xml, one result element each.
            Assert.Equal(21, results.Elements("entry").Count());
        }

        /// <summary>
        /// Kills an import once the server has it, which leaves its job unfinished there.
        /// </summary>
        string LeaveAnUnfinishedImport()
        {
            this.StartServer(500);
            string solution = this.WriteSolution("Sales", 8);
            Process first = Start("Solution.Cmd.Helper.exe", "/operation:import", Connection.Replace("{url}", this.url), "/solutionfilepath:" + solution, "/logfilepath:" + this.folder + "/first.xml", "/noprompt");
            WaitFor(() => this.ServerOutput.Contains("Execute ImportSolution"));
            first.Kill();
            return solution;
        }

        [Fact]
        public void ImportFollowsTheUnfinishedJobToItsEnd()
        {
            string solution = this.LeaveAnUnfinishedImport();

            Tuple<int, string> run = this.Import(solution);

            Assert.Equal(0, run.Item1);
            Assert.Contains("Retrieving current solution import status ...", run.Item2);
            // A single ImportSolution line shows that the second run followed the existing job
            // instead of sending the file again.
            Assert.Single(this.ServerRequests, line => line == "Execute ImportSolution");
            Assert.Equal("success", (string)XElement.Load(Path.Combine(this.folder, "import.xml")).Attribute("result"));
        }

        [Fact]
        public async Task LosingTheFollowedJobFailsTheOperation()
        {
            string solution = this.LeaveAnUnfinishedImport();

            Task<Tuple<int, string>> running = Task.Run(() => this.Import(solution));
            WaitFor(() => this.ServerRequests.Count(line => line == "RetrieveMultiple importjob") == 2);
            this.StopServer();
            Tuple<int, string> run = await running;

            Assert.Equal(1, run.Item1);
            Assert.DoesNotContain("Saving solution import log file", run.Item2);
        }

        [Fact]
        public void PublishPublishesAllCustomizations()
        {
            this.StartServer();

            Tuple<int, string> run = this.Run("/operation:publish", Connection, "/noprompt");

            Assert.Equal(0, run.Item1);
            Assert.Contains("Publishing ...Done !", run.Item2);
            Assert.Contains("published all customizations", this.ServerOutput);
        }

        [Fact]
        public void FailureAsksToRetryUnlessNoPromptAndExitsWithOne()
        {
            // No server runs here, so both runs fail to connect. The closed input declines the
            // retry prompt in the first run, and the second never asks.
            Tuple<int, string> asked = this.Run("/operation:publish", Connection);
            Tuple<int, string> notAsked = this.Run("/operation:publish", Connection, "/noprompt");

            Assert.Equal(1, asked.Item1);
            Assert.Contains("Retry (r) or abort (a) ?", asked.Item2);
            Assert.Equal(1, notAsked.Item1);
            Assert.Contains("Exception", notAsked.Item2);
            Assert.DoesNotContain("Retry (r) or abort (a) ?", notAsked.Item2);

            // The server starts while the prompt waits, so the retry that "r" asks for can reach
            // it.
            Tuple<int, string> retried = this.RunInTerminal("Retry (r) or abort (a) ?", () => this.StartServer(), "r", "/operation:publish", Connection);

            Assert.Equal(0, retried.Item1);
            Assert.Contains("published all customizations", this.ServerOutput);
        }

        [Fact]
        public void ImportThatTheServerRefusesFailsTheOperation()
        {
            this.StartServer();
            string notAZip = Path.Combine(this.folder, "notazip.zip");
            File.WriteAllText(notAZip, "not a zip");

            Tuple<int, string> run = this.Import(notAZip);

            Assert.Equal(1, run.Item1);
            Assert.Contains("The import file is no solution zip", run.Item2);
        }

        [Fact]
        public void ProcessLogRecordsEachStepAndTheError()
        {
            this.StartServer();

            this.Run("/operation:export", Connection, "/solutionname:None", "/solutionfilepath:{folder}/out.zip", "/logpath:{folder}/process.log", "/noprompt");

            string log = File.ReadAllText(Path.Combine(this.folder, "process.log"));
            // These are the log's steps in the order they must occur, from the parsed parameter
            // through the export's fault to the end of the process.
            string[] steps = { "Process start", "/solutionname: : None", "Execution start", "InitializeConnection stop", "Export start : None", "Error : System.ServiceModel.FaultException", "Operation duration", "Execution stop", "Process stop" };
            Assert.All(steps, step => Assert.Contains(step, log));
            // Ordering the steps by where each first appears in the log must give back the same
            // order; Assert.All has already shown that every step is present.
            Assert.Equal(steps, steps.OrderBy(step => log.IndexOf(step)));
        }
    }
}

/*
 * Runs one solution operation (delete, export, import or publish) against a CRM organization
 * through the Xrm SDK, with a log and console progress. Main parses and validates the arguments,
 * then Execute opens the shared OrganizationService and switches on the operation; an exception,
 * or an operation that sets HasFailed, can lead to a prompted retry of the whole Execute. Import
 * either starts a new job and polls it on a second thread, or follows the one unfinished job it
 * finds, spinning on the volatile IsCurrentImportRunning flag that GetProgress clears.
 * InitializeConnection has to run before any operation method, since they all use
 * OrganizationService.
 */
namespace Solution.Cmd.Helper
{
    #region using directives

    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.Remoting;
    using System.Threading;

    using Microsoft.Crm.Sdk.Messages;
    using Microsoft.Xrm.Client;
    using Microsoft.Xrm.Client.Services;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Client;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;
    #endregion

    /// <summary>
    /// Holds all state in static fields, so one process runs one command at a time and a retry
    /// reuses the same fields.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Set when an attempt fails and cleared when the next attempt starts. Main turns it into
        /// exit code 1, and GetProgress stops polling once it is set.
        /// </summary>
        static bool HasFailed = false;

        /// <summary>
        /// Written by the GetProgress thread and read in Import's busy-wait on the main thread;
        /// volatile makes the loop reread it on each pass instead of reusing a cached value.
        /// </summary>
        static volatile bool IsCurrentImportRunning = false;

        /// <summary>
        /// Replaced by InitializeConnection on every attempt and used by the operation methods on
        /// the main thread; GetProgress builds its own service per poll instead.
        /// </summary>
        static IOrganizationService OrganizationService;

        /// <summary>
        /// Created first in Main, so every later method, including the argument check, can log.
        /// </summary>
        static Logger Logger;

        /// <summary>
        /// Returns 2 for invalid arguments, 3 when the user declines the confirm prompt, otherwise
        /// 1 or 0 from HasFailed after Execute and any retries it ran.
        /// </summary>
        static int Main(string[] args)
        {
            ConsoleHelper.SetConsoleSize();

            CommandArgs command = new CommandArgs(args);

            // Built before validation so that a missing-argument message is logged as well as
            // shown.
            Logger = new Logger(command.ApplicationLogFilePath);

            Logger.Write("***************************************************************************************************************");

            Logger.Write("Process start");

            if (!command.HideHeader)
            {
                ConsoleHelper.DisplaySummary("Solution CommandLine Helper " + Version.VersionNumber, "Command line application to manage CRM Solution deployment operations.");
            }

            string parametersMessage;

            // IsValid fills parametersMessage with the reason, which is logged, shown and followed
            // by the usage text.
            if (!command.IsValid(out parametersMessage))
            {
                Logger.Write(string.Format("Missing arguments {0}", parametersMessage));

                ConsoleHelper.WriteError(string.Format("Invalid command line parameters : {0}", parametersMessage));

                DisplayUsage();

                return 2;
            }

            // Asked only after validation passed, so the user is never asked to confirm a command
            // that would be rejected.
            if (command.ConfirmPrompt)
            {
                if (!ConsoleHelper.AskForContinue())
                {
                    return 3;
                }
            }

            // The same text from Output goes to the log and to the console, so both record which
            // command ran.
            string commandOutput = command.Output();

            Logger.Write(commandOutput);

            ConsoleHelper.WriteLine(commandOutput, ConsoleColor.DarkGray);

            // Execute can call itself for retries and returns only when the user stops retrying or
            // an attempt passes.
            Execute(command);

            Logger.Write("Process stop");

            Logger.Write("***************************************************************************************************************");

            // HasFailed tells of the last attempt, so a successful retry exits with 0.
            if (HasFailed)
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Prints fixed help text; Main calls it only after argument validation fails.
        /// </summary>
        static void DisplayUsage()
        {
            ConsoleHelper.WriteFullLine('*', ConsoleColor.DarkGray);

            ConsoleHelper.WriteLine("Parameters                                                                              ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine(" /operation:value (import, export, delete, publish)                                     ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine(" /crmconnectionstring:value (CRM organization url + credential)                         ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine(" /logpath:value (process log file path)                                                 ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine(" /confirmprompt (Ask to start processing)                                               ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine(" /noprompt (Don't ask to retry or abort  processing)                                    ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine(" /hideheader (hide header message)                                                      ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine(string.Empty, ConsoleColor.Gray);
            ConsoleHelper.WriteLine("Export, Import, Delete parameters :                                                     ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine(" /solutionname:value (CRM Solution Name)                                                ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine(" /solutionfilepath:value (Solution File Path)                                           ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine(string.Empty, ConsoleColor.Gray);
            ConsoleHelper.WriteLine("Specific export parameters :                                                            ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine(" /managed                                                                               ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine(" /autoNumberingSettings                                                                 ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine(" /calendarsettings                                                                      ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine(" /customizationsettings                                                                 ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine(" /emailtrackingsettings                                                                 ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine(" /generalsettings                                                                       ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine(" /isvconfig                                                                             ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine(" /marketingsettings                                                                     ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine(" /outlooksynchronizationsettings                                                        ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine(" /relationshiproles                                                                     ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine("                                                                                        ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine("Specific import parameters :                                                            ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine(" /publishworkflows                                                                      ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine(" /overwriteunmanagedcustomizations                                                      ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine(" /logfilepath:value (Result Log Path)                                                   ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine("                                                                                        ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine("Examples                                                                                ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine("                                                                                        ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine("Solution.Cmd.Helper.exe /operation:delete /crmconnectionstring:'Url=http://serveur/org; Domain=dom; Username=usr; Password=pass' /solutionname:'My solution' /confirmprompt                                                                              ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine(string.Empty, ConsoleColor.Gray);
            ConsoleHelper.WriteLine("Solution.Cmd.Helper.exe /operation:export /crmconnectionstring:'Url=http://serveur/org; Domain=dom; Username=usr; Password=pass' /solutionname:'My solution' /solutionfilepath:'c:\\solution.zip' /managed /generalsettings  /autoNumberingSettings:'c:\\error.xml'                                                                              ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine(string.Empty, ConsoleColor.Gray);
            ConsoleHelper.WriteLine("Solution.Cmd.Helper.exe /operation:import /crmconnectionstring:'Url=http://serveur/org; Domain=dom; Username=usr; Password=pass' /solutionfilepath:'c:\\solution.zip' /publishworkflows /logfilepath:'c:\\error.xml'                                                                              ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine(string.Empty, ConsoleColor.Gray);
            ConsoleHelper.WriteLine("Solution.Cmd.Helper.exe /operation:publish /crmconnectionstring:'Url=http://serveur/org; Domain=dom; Username=usr; Password=pass'                                                                              ", ConsoleColor.Gray);
            ConsoleHelper.WriteLine(string.Empty, ConsoleColor.Gray);

            ConsoleHelper.WriteFullLine('*', ConsoleColor.DarkGray);
        }

        /// <summary>
        /// Runs one attempt and, after a failure and a yes at the retry prompt, runs the next
        /// attempt as a nested call.
        /// </summary>
        internal static void Execute(CommandArgs command)
        {
            Logger.Write("Execution start");

            // Reset here so each attempt starts clean; a failure left from an earlier attempt
            // would otherwise stop GetProgress at once and end Main with 1.
            HasFailed = false;

            Stopwatch stopwatch = new Stopwatch();

            try
            {
                InitializeConnection(command.CrmConnectionString);

                // Started after the connection, so the reported duration leaves out the connect
                // time; when connecting throws it reports zero.
                stopwatch.Start();

                switch (command.Operation)
                {
                    case OperationTypes.Delete:
                        Delete(command);
                        break;

                    case OperationTypes.Export:
                        Export(command);
                        break;

                    case OperationTypes.Import:
                        Import(command);
                        break;

                    case OperationTypes.Publish:
                        Publish(command);
                        break;

                    // The return still runs the finally block, so a duration is printed, and
                    // HasFailed stays false, so no retry is offered and Main returns 0.
                    default:
                        ConsoleHelper.WriteError("Bad operation name");
                        return;
                }
            }
            catch (Exception ex)
            {
                // Any exception from connecting or from the operation ends the attempt here, and
                // the full exception text goes to both log and console.
                Logger.Write(string.Format("Error : {0}", ex));

                HasFailed = true;

                ConsoleHelper.WriteError(ex.ToString());
            }
            finally
            {
                stopwatch.Stop();

                Logger.Write(string.Format("Operation duration : {0}", stopwatch.Elapsed));

                Console.WriteLine("Operation completed! (Elapsed time : {0})", stopwatch.Elapsed);
            }

            // Failures flagged without an exception, such as Delete finding no match, also reach
            // this prompt; NoPrompt skips it and lets the failure stand.
            if (HasFailed && !command.NoPrompt)
            {
                // A yes recurses, so each retry adds one nested call: one failure then a success
                // logs start, start, stop, stop.
                if (ConsoleHelper.AskForRetry())
                {
                    Execute(command);

                    Logger.Write("Execution stop");

                    return;
                }
            }

            Logger.Write("Execution stop");
        }

        /// <summary>
        /// Builds a fresh service from the connection string; a malformed string or an unreachable
        /// organization throws to Execute's catch.
        /// </summary>
        internal static void InitializeConnection(string crmConnectionString)
        {
            Logger.Write("InitializeConnection start");

            ConsoleHelper.Write("Connection to CRM ...", ConsoleColor.Gray);

            CrmConnection connection = CrmConnection.Parse(crmConnectionString);

            // One hour, since TimeSpan(1, 0, 0) is hours, minutes, seconds; a long import request
            // has to finish within it.
            connection.Timeout = new TimeSpan(1, 0, 0);

            OrganizationService = new OrganizationService(connection);

            ConsoleHelper.Write("Done !", ConsoleColor.Green);

            Console.WriteLine();

            Logger.Write("InitializeConnection stop");
        }

        /// <summary>
        /// Deletes only when exactly one solution has the given unique name; zero or several
        /// matches set HasFailed without throwing, so the retry prompt still follows.
        /// </summary>
        internal static void Delete(CommandArgs command)
        {
            Logger.Write("Delete start : " + command.SolutionName);

            ConsoleHelper.Write("Deleting solution from CRM ...", ConsoleColor.Cyan);

            QueryExpression query = new QueryExpression()
            {
                EntityName = "solution",
                ColumnSet = new ColumnSet("publisherid", "installedon", "version", "versionnumber", "friendlyname"),
                Criteria = new FilterExpression()
            };

            // Matches on uniquename, so SolutionName must be the unique name and not the friendly
            // name.
            query.Criteria.AddCondition("uniquename", ConditionOperator.Equal, command.SolutionName);

            EntityCollection solutions = OrganizationService.RetrieveMultiple(query);

            if (solutions.Entities.Count == 1)
            {
                Entity solution = solutions.Entities[0];

                // Only the record's Id is needed to delete it.
                OrganizationService.Delete("solution", solution.Id);

                ConsoleHelper.Write("Done !", ConsoleColor.Green);

                Console.WriteLine();

                Logger.Write("Delete stop : success!");

                return;
            }
            else if (solutions.Entities.Count <= 0)
            {
                ConsoleHelper.WriteError(string.Format("Unable to find solution with name : {0}", command.SolutionName));

                Logger.Write(string.Format("Delete stop : Unable to find solution with name : {0}", command.SolutionName));

                HasFailed = true;

                return;
            }
            else if (solutions.Entities.Count > 1)
            {
                ConsoleHelper.WriteError(string.Format("Request return to many results for solution name : {0}", command.SolutionName));

                Logger.Write(string.Format("Delete stop : Request return to many results for solution name : {0}", command.SolutionName));

                HasFailed = true;
            }
        }

        /// <summary>
        /// Maps each command flag one to one onto the export request and writes the returned zip to
        /// SolutionFilePath.
        /// </summary>
        internal static void Export(CommandArgs command)
        {
            Logger.Write("Export start : " + command.SolutionName);

            ConsoleHelper.Write("Exporting solution from CRM ...", ConsoleColor.Cyan);

            ExportSolutionRequest exportSolutionRequest = new ExportSolutionRequest()
            {
                Managed = command.Managed,
                SolutionName = command.SolutionName,
                ExportCalendarSettings = command.CalendarSettings,
                ExportCustomizationSettings = command.CustomizationSettings,
                ExportEmailTrackingSettings = command.EmailTrackingSettings,
                ExportAutoNumberingSettings = command.AutoNumberingSettings,
                ExportIsvConfig = command.IsvConfig,
                ExportOutlookSynchronizationSettings = command.OutlookSynchronizationSettings,
                ExportGeneralSettings = command.GeneralSettings,
                ExportMarketingSettings = command.MarketingSettings,
                ExportRelationshipRoles = command.RelationshipRoles
            };

            ExportSolutionResponse exportSolutionResponse = (ExportSolutionResponse)OrganizationService.Execute(exportSolutionRequest);

            // WriteAllBytes replaces any file already at the path.
            File.WriteAllBytes(command.SolutionFilePath, exportSolutionResponse.ExportSolutionFile);

            ConsoleHelper.Write("Done !", ConsoleColor.Green);

            Console.WriteLine();

            Logger.Write("Export stop : " + command.SolutionFilePath);
        }

        /// <summary>
        /// Either starts a new import or follows the single unfinished import job, then saves the
        /// formatted results of that job to LogFilePath.
        /// </summary>
        internal static void Import(CommandArgs command)
        {
            Logger.Write("Import start : " + command.SolutionFilePath);

            // Guid.Empty means there is not exactly one unfinished job, so a new import starts.
            Guid jobId = CheckForExistingImportJob();

            if (jobId == Guid.Empty)
            {
                ConsoleHelper.Write("Importing solution file to CRM ...", ConsoleColor.Cyan);

                // The id is chosen here, not by the server, so the progress thread can poll the
                // job while the blocking import call is still running.
                jobId = Guid.NewGuid();

                byte[] solutionData = File.ReadAllBytes(command.SolutionFilePath);

                ImportSolutionRequest importSolutionRequest = new ImportSolutionRequest()
                {
                    CustomizationFile = solutionData,
                    PublishWorkflows = command.PublishWorkflows,
                    ImportJobId = jobId,
                    OverwriteUnmanagedCustomizations = command.OverwriteUnmanagedCustomizations
                };

                // The poller opens its own connection from the string, so it does not share
                // OrganizationService with the main thread.
                Thread progressThread = new Thread(() => GetProgress(jobId, command.CrmConnectionString, false));

                progressThread.Start();

                // Blocks until the server finishes the import or throws; if it throws, Abort is
                // skipped and the poller ends on a pass that sees HasFailed set by Execute's
                // catch.
                OrganizationService.Execute(importSolutionRequest);

                // Stops the poller if it is still looping once the import call has returned.
                progressThread.Abort();

                Console.WriteLine();

                ConsoleHelper.Write("Importing solution file to CRM ...", ConsoleColor.Cyan);

                ConsoleHelper.Write("Done !", ConsoleColor.Green);

                Console.WriteLine();
            }
            else
            {
                // Set before the poller starts so the wait below cannot end before the first poll
                // has run.
                IsCurrentImportRunning = true;

                ConsoleHelper.Write("Retrieving current solution import status ...", ConsoleColor.Cyan);

                Thread progressThread = new Thread(() => GetProgress(jobId, command.CrmConnectionString, true));

                progressThread.Start();

                // Busy-waits on a full CPU core until GetProgress clears the flag on completion,
                // on 100 percent or on failure.
                while (IsCurrentImportRunning)
                {
                }

                // GetProgress has shown the error that ended the wait.
                if (HasFailed)
                {
                    return;
                }

                Console.WriteLine();

                ConsoleHelper.Write("Importing solution file to CRM ...", ConsoleColor.Cyan);

                ConsoleHelper.Write("Done !", ConsoleColor.Green);

                Console.WriteLine();
            }

            // Runs for both branches, so a followed job's results are saved under this run's
            // LogFilePath.
            ConsoleHelper.Write("Saving solution import log file ...", ConsoleColor.Cyan);

            RetrieveFormattedImportJobResultsRequest retrievedImportedSolutionRequest =
                new RetrieveFormattedImportJobResultsRequest()
                {
                    ImportJobId = jobId
                };

            RetrieveFormattedImportJobResultsResponse retrievedImportedSolutionResponse =
              (RetrieveFormattedImportJobResultsResponse)OrganizationService.Execute(retrievedImportedSolutionRequest);

            // WriteAllText replaces any file already at the path.
            File.WriteAllText(command.LogFilePath, retrievedImportedSolutionResponse.FormattedResults);

            ConsoleHelper.Write("Done !", ConsoleColor.Green);

            Console.WriteLine();

            Logger.Write("Import stop");

            Console.WriteLine();
        }

        /// <summary>
        /// Looks for import jobs with no completedon value across the whole organization, not only
        /// for this solution file.
        /// </summary>
        static Guid CheckForExistingImportJob()
        {
            Logger.Write("CheckForExistingImportJob start");

            Guid importid = Guid.Empty;

            ConsoleHelper.Write("Check for existing import job ...", ConsoleColor.Gray);

            FilterExpression filterCompletedExpression = new FilterExpression();

            filterCompletedExpression.AddCondition(new ConditionExpression("completedon", ConditionOperator.Null));

            // ColumnSet(true) reads all columns, though only the Id is used.
            QueryExpression query = new QueryExpression("importjob")
            {
                ColumnSet = new ColumnSet(true),
                Criteria = filterCompletedExpression
            };

            EntityCollection importJobs = OrganizationService.RetrieveMultiple(query);

            // Exactly one unfinished job is followed; with two or more it returns Guid.Empty, and
            // Import starts a new job.
            if (importJobs.Entities.Count == 1)
            {
                importid = importJobs.Entities.FirstOrDefault().Id;
            }

            ConsoleHelper.Write("Done !", ConsoleColor.Green);

            Console.WriteLine();

            Logger.Write(string.Format("CheckForExistingImportJob stop : job id = {0}", importid));

            return importid;
        }

        /// <summary>
        /// Polls the import job once a second in a loop. Each poll opens a fresh connection.
        /// </summary>
        static void GetProgress(Guid importId, string crmConnectionString, bool followsExistingJob)
        {
            while (true)
            {
                // Checked before each poll, so Execute's catch can stop this thread during a new
                // import.
                if (HasFailed)
                {
                    IsCurrentImportRunning = false;

                    return;
                }

                // Tells an error in reading the job apart from one raised later, such as in
                // drawing the progress bar.
                bool jobRead = false;

                try
                {
                    CrmConnection newConnection = CrmConnection.Parse(crmConnectionString);

                    newConnection.Timeout = new TimeSpan(1, 0, 0);

                    IOrganizationService organizationService = new OrganizationService(newConnection);

                    // May throw before the server has created the job record for a new import. The
                    // catch below then retries after the pause.
                    Entity importJob = organizationService.Retrieve("importjob", importId, new ColumnSet(true));

                    // Anything that throws here happens before jobRead is set, so it counts as a
                    // read error.
                    decimal progress = Convert.ToDecimal(importJob["progress"]);

                    jobRead = true;

                    // A completion date ends the wait even if progress has not reached 100.
                    if (importJob.Attributes.Contains("completedon"))
                    {
                        IsCurrentImportRunning = false;

                        return;
                    }

                    // Exact comparison: 99.5 keeps polling and 100 ends the wait.
                    if (progress == 100)
                    {
                        IsCurrentImportRunning = false;

                        return;
                    }
                    else
                    {
                        IsCurrentImportRunning = true;
                    }

                    // Drawn after the checks, since drawing throws when the output is redirected.
                    ConsoleHelper.RenderConsoleProgress((int)progress, string.Format("Importing solution ... ({0}%)", progress.ToString("0.00")));
                }
                catch (Exception ex)
                {
                    // A followed job has its record already, so an error in reading it ends the
                    // wait as a failure. A drawing error is passed over.
                    if (followsExistingJob && !jobRead)
                    {
                        Logger.Write(string.Format("Error : {0}", ex));

                        ConsoleHelper.WriteError(ex.ToString());

                        HasFailed = true;

                        IsCurrentImportRunning = false;

                        return;
                    }
                }

                // One second between polls, after a passed-over error as well.
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Publishes all customizations in the organization; it reads nothing from the command.
        /// </summary>
        internal static void Publish(CommandArgs command)
        {
            Logger.Write("Publish start");

            ConsoleHelper.Write("Publishing ...", ConsoleColor.Gray);

            PublishAllXmlRequest publishXmlRequest = new PublishAllXmlRequest();

            OrganizationService.Execute(publishXmlRequest);

            ConsoleHelper.Write("Done !", ConsoleColor.Green);

            Console.WriteLine();

            Logger.Write("Publish stop");
        }
    }
}

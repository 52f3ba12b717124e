/*
 * Parses the command-line arguments into typed properties, checks that the values the chosen
 * operation needs are present, and formats the parsed values for display. The constructor runs
 * Initialize once, so every property is filled before IsValid or Output is called, and nothing
 * re-reads the arguments afterwards. Initialize matches each argument against the prefixes in
 * Arguments. IsValid compares Operation against the names in OperationTypes, and Output uses the
 * same names to pick which values to list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Solution.Cmd.Helper
{
    /// <summary>
    /// Defines the supported command line args
    /// </summary>
    public class CommandArgs
    {
        /// <summary>
        /// Gets or sets the operation to execute (import, export)
        /// </summary>
        public string Operation { get; set; }
        /// <summary>
        /// Gets or sets the CRM connection string
        /// </summary>
        public string CrmConnectionString { get; set; }
        /// <summary>
        /// Gets or sets the solution name. Unique solution name defined in CRM for export operation
        /// </summary>
        public string SolutionName { get; set; }
        /// <summary>
        /// Gets or sets the application log path
        /// </summary>
        public string ApplicationLogFilePath { get; set; }
        /// <summary>
        /// Gets or sets the solution file path.
        /// In export mode this will be used to save the solution zip file.
        /// In import mode this will be used to read the solution zip file.
        /// </summary>
        public string SolutionFilePath { get; set; }
        /// <summary>
        /// Gets or sets the log file path
        /// </summary>
        public string LogFilePath { get; set; }
        /// <summary>
        /// Gets or sets the confirm prompt
        /// </summary>
        public bool ConfirmPrompt { get; set; }
        /// <summary>
        /// Gets or sets the no prompt value
        /// </summary>
        public bool NoPrompt { get; set; }
        /// <summary>
        /// These flags, like ConfirmPrompt and NoPrompt above, default to false and only become
        /// true when their prefix appears; no argument turns one back off.
        /// </summary>
        public bool HideHeader { get; set; }
        public bool Managed { get; set; }
        public bool AutoNumberingSettings { get; set; }
        public bool CalendarSettings { get; set; }
        public bool CustomizationSettings { get; set; }
        public bool EmailTrackingSettings { get; set; }
        public bool GeneralSettings { get; set; }
        public bool IsvConfig { get; set; }
        public bool MarketingSettings { get; set; }
        public bool OutlookSynchronizationSettings { get; set; }
        public bool RelationshipRoles { get; set; }
        public bool PublishWorkflows { get; set; }
        public bool OverwriteUnmanagedCustomizations { get; set; }

        #region Constructors

        /// <summary>
        /// Creates an instance of CommandArgs and initialize it with the args
        /// </summary>
        /// <param name="args">command line args</param>
        public CommandArgs(string[] args)
        {
         
            // All parsing happens here, so a CommandArgs is complete as soon as it is constructed.
            Initialize(args);
        }

        #endregion Constructors

        #region Initialization

        /// <summary>
        /// Initialize the command line args
        /// </summary>
        /// <param name="args">command line args</param>        
        internal void Initialize(string[] args)
        {
            // An empty array skips the loop and leaves every string property null and every flag
            // false; a null array throws on the Length access.
            if (args.Length > 0)
            {
                // Every argument is tested against every prefix rather than stopping at the first
                // match, and a later argument with the same prefix overwrites an earlier one, so
                // the last /solutionname: given wins.
                foreach (string arg in args)
                {
                    // Only the copy used for comparison is lowered; Remove works on the untouched
                    // argument, so the value keeps its case. For example /OPERATION:Export matches
                    // and stores Export, which IsValid then rejects because the operation names
                    // are lower-case.
                    if (arg.ToLower().StartsWith(Arguments.OperationArg))
                        this.Operation = arg.Remove(0, Arguments.OperationArg.Length);

                    if (arg.ToLower().StartsWith(Arguments.CrmConnectionStringArg))
                        this.CrmConnectionString = arg.Remove(0, Arguments.CrmConnectionStringArg.Length);

                    // The /logpath: and /logfilepath: prefixes differ at their fifth character, so
                    // neither matches an argument meant for the other.
                    if (arg.ToLower().StartsWith(Arguments.ApplicationLogFilePathArg))
                        this.ApplicationLogFilePath = arg.Remove(0, Arguments.ApplicationLogFilePathArg.Length);

                    if (arg.ToLower().StartsWith(Arguments.SolutionNameArg))
                        this.SolutionName = arg.Remove(0, Arguments.SolutionNameArg.Length);

                    if (arg.ToLower().StartsWith(Arguments.SolutionFilePathArg))
                        this.SolutionFilePath = arg.Remove(0, Arguments.SolutionFilePathArg.Length);

                    if (arg.ToLower().StartsWith(Arguments.LogFilePathArg))
                        this.LogFilePath = arg.Remove(0, Arguments.LogFilePathArg.Length);

                    // Flag prefixes carry no value: presence alone sets the property, and because
                    // StartsWith is used, trailing text such as /confirmprompt:false still sets it
                    // to true.
                    if (arg.ToLower().StartsWith(Arguments.ConfirmPromptArg))
                        this.ConfirmPrompt = true;

                    if (arg.ToLower().StartsWith(Arguments.HideHeaderArg))
                        this.HideHeader = true;
                    if (arg.ToLower().StartsWith(Arguments.ManagedArg))
                        this.Managed = true;
                    if (arg.ToLower().StartsWith(Arguments.AutoNumberingSettingsArg))
                        this.AutoNumberingSettings = true;
                    if (arg.ToLower().StartsWith(Arguments.CalendarSettingsArg))
                        this.CalendarSettings = true;
                    if (arg.ToLower().StartsWith(Arguments.CustomizationSettingsArg))
                        this.CustomizationSettings = true;
                    if (arg.ToLower().StartsWith(Arguments.EmailTrackingSettingsArg))
                        this.EmailTrackingSettings = true;
                    if (arg.ToLower().StartsWith(Arguments.GeneralSettingsArg))
                        this.GeneralSettings = true;
                    if (arg.ToLower().StartsWith(Arguments.IsvConfigArg))
                        this.IsvConfig = true;
                    if (arg.ToLower().StartsWith(Arguments.MarketingSettingsArg))
                        this.MarketingSettings = true;
                    if (arg.ToLower().StartsWith(Arguments.OutlookSynchronizationSettingsArg))
                        this.OutlookSynchronizationSettings = true;
                    if (arg.ToLower().StartsWith(Arguments.RelationshipRolesArg))
                        this.RelationshipRoles = true;
                    if (arg.ToLower().StartsWith(Arguments.PublishWorkflowsArg))
                        this.PublishWorkflows = true;
                    if (arg.ToLower().StartsWith(Arguments.OverwriteUnmanagedCustomizationsArg))
                        this.OverwriteUnmanagedCustomizations = true;

                    if (arg.ToLower().StartsWith(Arguments.NoPromptArg))
                        this.NoPrompt = true;
                }
            }
        }

        #endregion Initialization

        #region Validation

        /// <summary>
        /// Returns true if the command args are valid
        /// </summary>
        /// <param name="validationErrorMessage">validation error message</param>
        public bool IsValid(out string validationErrorMessage)
        {
            // Starts empty so that a true result always comes with an empty message.
            validationErrorMessage = string.Empty;

            // Operation and connection string are required for every operation and are checked
            // first, so a missing operation is reported even when the connection string is also
            // missing.
            if (string.IsNullOrEmpty(this.Operation))
            {
                validationErrorMessage = "operation parameter is missing";
                return false;
            }
            else if (string.IsNullOrEmpty(this.CrmConnectionString))
            {
                validationErrorMessage = "crmconnectionstring parameter is missing";
                return false;
            }

            // Equality here is ordinal and case-sensitive, so only the exact lower-case names in
            // OperationTypes select a branch.
            if (this.Operation == OperationTypes.Delete)
            {
                // Delete needs only the solution name; no file path is checked.
                if (string.IsNullOrEmpty(this.SolutionName))
                {
                    validationErrorMessage = "solutionname parameter is missing";
                    return false;
                }
            }
            else if (this.Operation == OperationTypes.Export)
            {
                if (string.IsNullOrEmpty(this.SolutionName))
                {
                    validationErrorMessage = "solutionname parameter is missing";
                    return false;
                }
                else if (string.IsNullOrEmpty(this.SolutionFilePath))
                {
                    validationErrorMessage = "solutionfilepath parameter is missing";
                    return false;
                }
                else
                {
                    // Export only requires that the target folder exists, because the file itself
                    // may be new. FileInfo resolves a relative path against the current directory,
                    // so a bare name such as out.zip passes whenever that directory exists. A null
                    // DirectoryName fails the check, since Directory.Exists returns false for
                    // null.
                    FileInfo fileInfo = new FileInfo(this.SolutionFilePath);
                    string directoryPath = fileInfo.DirectoryName;

                    if (!Directory.Exists(directoryPath))
                    {
                        validationErrorMessage = string.Format("solutionfilepath : folder '{0}' does not exist", SolutionFilePath);
                        return false;
                    }
                }
            }
            else if (this.Operation == OperationTypes.Import)
            {
                // Import, unlike export, needs the solution file itself to exist already.
                if (string.IsNullOrEmpty(this.SolutionFilePath))
                {
                    validationErrorMessage = "solutionfilepath parameter is missing";
                    return false;
                }
                else if (!File.Exists(this.SolutionFilePath))
                {
                    validationErrorMessage = string.Format("solutionfilepath : file '{0}' was not found", this.SolutionFilePath);
                    return false;
                }
            }
            else if (this.Operation == OperationTypes.Publish)
            {

            }
            else
            {
                // Any other value ends up here, including an upper-case spelling of a known
                // operation. Publish needs nothing beyond the two common parameters, so its branch
                // falls through to success.
                validationErrorMessage = "operation parameter is invalid";
                return false;
            }

            return true;
        }

        #endregion Validation

        #region Outputs

        /// <summary>
        /// Output the command arg parameter to be run on the cmd
        /// </summary>
        /// <returns>Returns the command arg parameter to be run on the cmd</returns>
        public string Output()
        {
            // ConfirmPrompt, NoPrompt, HideHeader and ApplicationLogFilePath are parsed but never
            // appear in this listing.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Operation parameters :");

            // The listing always begins with the operation and connection string, printed exactly
            // as parsed, with an empty value when either was not given.
            sb.AppendLine(string.Format("\t{0} : {1}", Arguments.OperationArg, Operation));
            sb.AppendLine(string.Format("\t{0} : {1}", Arguments.CrmConnectionStringArg, CrmConnectionString));

            // The switch matches the same case-sensitive names as IsValid, so an unrecognised
            // operation reaches default and the listing stops after the two common lines.
            switch (Operation)
            {
                case OperationTypes.Publish:
                    break;
                case OperationTypes.Delete:
                    // Delete shows only the solution name, matching the single extra parameter
                    // IsValid requires for it.
                    sb.AppendLine(string.Format("\t{0} : {1}", Arguments.SolutionNameArg, SolutionName));
                    break;
                case OperationTypes.Export:
                    sb.AppendLine(string.Format("\t{0} : {1}", Arguments.SolutionNameArg, SolutionName));
                    sb.AppendLine(string.Format("\t{0} : {1}", Arguments.SolutionFilePathArg, SolutionFilePath));
                    // Booleans print through their ToString, for example /managed : False when the
                    // flag was not given.
                    sb.AppendLine(string.Format("\t{0} : {1}", Arguments.ManagedArg, Managed));
                    sb.AppendLine(string.Format("\t{0} : {1}", Arguments.AutoNumberingSettingsArg, AutoNumberingSettings));
                    sb.AppendLine(string.Format("\t{0} : {1}", Arguments.CalendarSettingsArg, CalendarSettings));
                    sb.AppendLine(string.Format("\t{0} : {1}", Arguments.CustomizationSettingsArg, CustomizationSettings));
                    sb.AppendLine(string.Format("\t{0} : {1}", Arguments.EmailTrackingSettingsArg, EmailTrackingSettings));
                    sb.AppendLine(string.Format("\t{0} : {1}", Arguments.GeneralSettingsArg, GeneralSettings));
                    sb.AppendLine(string.Format("\t{0} : {1}", Arguments.IsvConfigArg, IsvConfig));
                    sb.AppendLine(string.Format("\t{0} : {1}", Arguments.MarketingSettingsArg, MarketingSettings));
                    sb.AppendLine(string.Format("\t{0} : {1}", Arguments.OutlookSynchronizationSettingsArg, OutlookSynchronizationSettings));
                    sb.AppendLine(string.Format("\t{0} : {1}", Arguments.RelationshipRolesArg, RelationshipRoles));
                    break;
                // Import lists the file path, the log path and the two import-specific flags, but
                // not the solution name.
                case OperationTypes.Import:
                    sb.AppendLine(string.Format("\t{0} : {1}", Arguments.SolutionFilePathArg, SolutionFilePath));
                    // LogFilePath is listed for import only, although IsValid never requires it.
                    sb.AppendLine(string.Format("\t{0} : {1}", Arguments.LogFilePathArg, LogFilePath));
                    sb.AppendLine(string.Format("\t{0} : {1}", Arguments.PublishWorkflowsArg, PublishWorkflows));
                    sb.AppendLine(string.Format("\t{0} : {1}", Arguments.OverwriteUnmanagedCustomizationsArg, OverwriteUnmanagedCustomizations));
                    break;
                default:

                    break;
            }

            return sb.ToString();
        }

        #endregion Output
    }
}

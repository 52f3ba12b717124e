/*
 * Holds the lower-case command-line prefixes that CommandArgs matches against each argument after
 * lowering it. Prefixes ending in a colon carry a value: the text after the colon, in its original
 * case, becomes the property value. Prefixes without a colon are flags that set a boolean to true
 * when present.
 */
namespace Solution.Cmd.Helper
{
    /// <summary>
    /// Defines the command line args
    /// </summary>
    public class Arguments
    {
        public const string OperationArg = "/operation:";
        public const string CrmConnectionStringArg = "/crmconnectionstring:";
        public const string ApplicationLogFilePathArg = "/logpath:";
        public const string SolutionNameArg = "/solutionname:";
        public const string SolutionFilePathArg = "/solutionfilepath:";
        public const string LogFilePathArg = "/logfilepath:";
        /// <summary>
        /// Flag prefixes are matched with StartsWith, so any argument beginning with one of these,
        /// such as /managedsolution, also sets that flag.
        /// </summary>
        public const string ConfirmPromptArg = "/confirmprompt";
        public const string HideHeaderArg = "/hideheader";
        public const string ManagedArg = "/managed";
        public const string AutoNumberingSettingsArg = "/autonumberingsettings";
        public const string CalendarSettingsArg = "/calendarsettings";
        public const string CustomizationSettingsArg = "/customizationsettings";
        public const string EmailTrackingSettingsArg = "/emailtrackingsettings";
        public const string GeneralSettingsArg = "/generalsettings";
        public const string IsvConfigArg = "/isvconfig";
        public const string MarketingSettingsArg = "/marketingsettings";
        public const string OutlookSynchronizationSettingsArg = "/outlooksynchronizationsettings";
        public const string RelationshipRolesArg = "/relationshiproles";
        public const string PublishWorkflowsArg = "/publishworkflows";
        public const string OverwriteUnmanagedCustomizationsArg = "/overwriteunmanagedcustomizations";
        public const string NoPromptArg = "/noprompt";
    }
}

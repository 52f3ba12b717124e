/*
 * Holds the version string shown in the console header.
 */
namespace Solution.Cmd.Helper
{
    public class Version
    {
        /// <summary>
        /// yyyy.MM.dd.BuildRevision
        /// </summary>
        public const string VersionNumber = "2015.05.01.1110";
    }
}

/*
 * Lower-case operation names that CommandArgs compares, case-sensitively, against the parsed
 * operation.
 */
namespace Solution.Cmd.Helper
{
    public class OperationTypes
    {
        public const string Delete = "delete";
        public const string Export = "export";
        public const string Import = "import";
        public const string Publish = "publish";
    }
}

namespace Belrelin.Common
{
    /// <summary>
    /// Texts of the faults that stop the tool.
    /// </summary>
    public static class FatalMessage
    {
        public static string csv_has_invalid_testitem(string test_item)
        {
            return $"Invalid test item \"{test_item}\" in the CSV file.";
        }

        public static string csv_has_invalid_errorcode(string test_item, string error_code)
        {
            return $"Invalid error code \"{error_code}\" of test item \"{test_item}\" in the CSV file.";
        }
    }
}

/*
 * Holds a task's result error together with the topic-to-value map its report fills.
 */
using System.Collections.Generic;

namespace Belrelin.GUI
{
    public class CsvReportContext : Dictionary<string, string>
    {
    }

    public class CsvReport
    {
        public ErrorContext error;
        public CsvReportContext csv_report = new CsvReportContext();
    }
}

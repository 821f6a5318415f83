/*
 * Holds the one ReportDataService the program shares; Program wires the parser's EntityReceived to
 * it.
 */
namespace TalbeNia.Service
{
    /// <summary>
    /// The program's services
    /// </summary>
    public static class ServiceManager
    {
        private static ReportDataService _reportDataService = new ReportDataService();

        public static ReportDataService ReportDataService
        {
            get { return _reportDataService; }
        }
    }
}

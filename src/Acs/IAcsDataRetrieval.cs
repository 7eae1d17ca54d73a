namespace Evmeria.API.ACS.Core
{
    /// <summary>
    /// Fetches a practice's waiting patient files from the ACS web service and reports how each one went
    /// </summary>
    public interface IAcsDataRetrieval
    {
        /// <summary>
        /// Returns the next waiting file's encrypted bytes, or null when nothing waits.
        /// </summary>
        byte[] GetNextFile(string practice, string password);

        void ReportSuccess(string practice, string password, string fileName);

        void ReportFailure(string practice, string password, string fileName);
    }
}

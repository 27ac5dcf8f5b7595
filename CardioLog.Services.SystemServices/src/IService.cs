/*
 * Declares the contract for writing handler log messages, optionally flagged as errors, and for
 * clipping a service's log files.
 */
using System.Web;
namespace CardioLog.Services.SystemServices
{
    public interface IService
    {
        void WriteToLog(int handlerId, string message, bool isError = false);

        void ClipLogFile(int serviceId);
        void ClipLogFile(int serviceId, string logFilePath);
    }
}

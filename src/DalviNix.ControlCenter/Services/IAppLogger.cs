/*
 * Logs info, warning and error messages tagged by operation name; errors also take an exception.
 */
namespace DalviNix.ControlCenter.Services;

public interface IAppLogger
{
    void LogInfo(string operation, string message);

    void LogWarning(string operation, string message);

    void LogError(string operation, Exception exception);

    void LogError(string operation, string message);
}

using System;

namespace QuabeNix.Diagnostics;

public interface ILog
{
    void Debug(EventId id, string message);
    void Debug(Exception ex);
    void Error(Error error);
    void Error(Exception ex);
    void Error(Exception ex, string message);
    void Info(EventId id, string message);
    void Info(Exception ex, string message);
    void Info(string message);
    void Warning(EventId id, string message);
    void Warning(Exception ex);
    void WarningOrDebug(bool warning, Exception ex);
}

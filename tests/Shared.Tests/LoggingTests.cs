/*
 * Writes one line at each of five severities through a LogManager with a rolling file target, then
 * reads the single resulting file. Each line must show its severity label, the logger name and the
 * message, and the error line must include the exception text.
 */
using SharedLogging;
using SharedLogging.Abstractions;
using SharedLogging.Targets;

namespace Shared.Tests;

public class LoggingTests
{
    [Fact]
    public void LogLinesReachTheRollingFileWithTheirSeverity()
    {
        var dir = Directory.CreateTempSubdirectory("logs");
        // The file is read only after this using block has disposed the LogManager.
        using (var logManager = new LogManager(new RollingFileTarget(logFile: new FileInfo(Path.Combine(dir.FullName, "client-.txt")), daysToRetain: 30)))
        {
            var log = logManager.GetLogger("Core");
            log.Info("service started");
            log.Log(ELogSeverity.Warn, "certificate untrusted");
            log.Error(new InvalidOperationException("boom"), "connection failed");
            log.Log(ELogSeverity.Fatal, "openvpn missing");
            // The test expects this Debug line in the file too, so the default setup must not
            // filter Debug out.
            log.Log(ELogSeverity.Debug, "details");
        }

        // The rolling target puts something between "client-" and ".txt", and Assert.Single
        // requires exactly one such file.
        var text = File.ReadAllText(Assert.Single(dir.GetFiles("client-*.txt")).FullName);
        // INFO and WARN are followed by two spaces, which pads them to the width of "[ERROR]".
        Assert.Contains("[INFO]  [Core] service started", text);
        Assert.Contains("[WARN]  [Core] certificate untrusted", text);
        Assert.Contains("[ERROR] [Core] connection failed", text);
        Assert.Contains("boom", text);
        // Either label is accepted for the fatal level.
        Assert.Matches(@"\[(FATAL|CRITICAL)\] \[Core\] openvpn missing", text);
        Assert.Contains("[DEBUG] [Core] details", text);
        dir.Delete(true);
    }
}

// Stand-in for the logger type of the maker's shared library MelsaRa.Shared.Lib.Base.Logging. It hands every
// line on to the log4net package; ConfigureLog4Net attaches a size-rolling log file.
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace MelsaRa.Shared.Lib.Base.Logging;

public class Logger
{
    private readonly Hierarchy _repository;
    private readonly ILog _log;

    public Logger(string name = "MelsaRa")
    {
        // A repository of its own per logger, so two loggers in one process never share appenders.
        _repository = (Hierarchy)LogManager.CreateRepository(name + "-" + Guid.NewGuid().ToString("N"));
        _log = LogManager.GetLogger(_repository.Name, name);
    }

    /// <summary>
    /// Writes all levels to logDirectory\logFileName, rolling to a new file at maxFileSize (e.g. "10MB")
    /// and keeping maxBackups old files. A second call replaces the first file.
    /// </summary>
    public void ConfigureLog4Net(string logDirectory, string logFileName, int maxBackups, string maxFileSize)
    {
        var layout = new PatternLayout("%date [%thread] %-5level %message%newline");
        layout.ActivateOptions();

        var appender = new RollingFileAppender
        {
            File = Path.Combine(logDirectory, logFileName),
            AppendToFile = true,
            RollingStyle = RollingFileAppender.RollingMode.Size,
            MaxSizeRollBackups = maxBackups,
            MaximumFileSize = maxFileSize,
            StaticLogFileName = true,
            Layout = layout,
        };
        appender.ActivateOptions();

        _repository.Root.RemoveAllAppenders();
        _repository.Root.AddAppender(appender);
        _repository.Root.Level = Level.All;
        _repository.Configured = true;
    }

    public void Debug(string format, params object?[] args) => _log.Debug(Format(format, args));

    public void Debug(Exception ex) => _log.Debug(ex.Message, ex);

    public void Debug(Exception ex, string format, params object?[] args) => _log.Debug(Format(format, args), ex);

    public void Info(string format, params object?[] args) => _log.Info(Format(format, args));

    public void Warning(string format, params object?[] args) => _log.Warn(Format(format, args));

    public void Error(string format, params object?[] args) => _log.Error(Format(format, args));

    public void Error(string message, Exception ex) => _log.Error(message, ex);

    public void Error(Exception ex, string format, params object?[] args) => _log.Error(Format(format, args), ex);

    // A message without arguments is written as it is, so braces in it need no escaping.
    private static string Format(string format, object?[] args) => args is null || args.Length == 0 ? format : string.Format(format, args);
}

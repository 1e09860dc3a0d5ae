/*
 * Shows the SSL VPN entries of today's log file as a list filtered by name and sorted newest
 * first. LoadLogs reads the file from a saved byte offset and keeps only lines carrying an
 * embedded SslVpnLogModel; a FileSystemWatcher set up by Initialize reloads on changes. On a new
 * date the next load starts over on that day's file.
 */
using Avalonia.Threading;
using ReactiveUI;
using SharedLogging;
using SharedLogging.Abstractions;
using SharedUi;
using SSLVPNFrontend.Lang;
using SSLVPNFrontend.Models;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ModuleApi.Messaging;

#pragma warning disable CS4014

namespace SSLVPNFrontend.ViewModels;

public class SslVpnLogViewModel : ViewModelBase
{
    private readonly ITranslations _translations;
    private string _filterText;

    /// <summary>
    /// The setter raises no change notification itself; it starts FilterLogs without awaiting it.
    /// </summary>
    public string FilterText
    {
        get => _filterText;
        set
        {
            _filterText = value;
            FilterLogs();
        }
    }

    private readonly ObservableCollection<SslVpnLogModel> _logs = new ObservableCollection<SslVpnLogModel>();
    private ObservableCollection<SslVpnLogModel> _filteredLogs = new ObservableCollection<SslVpnLogModel>();
    
    public ObservableCollection<SslVpnLogModel> FilteredLogs
    {
        get => _filteredLogs;
        set
        {
            _filteredLogs = value;
            this.RaisePropertyChanged(nameof(FilteredLogs));
        }
    }
    
    /// <summary>
    /// Example: 3 matches out of 10 loaded entries give 3/10 followed by the translated element
    /// word.
    /// </summary>
    public string LogCountText => $"{FilteredLogs.Count}/{_logs.Count} {_translations.Element}";
    private string _logFile;
    private FileSystemWatcher _watcher;
    private string _currentDay;
    private DateTime _lastReadTime;
    private const int DebounceTime = 1000;  // 1000 milliseconds = 1 second
    private long _lastProcessedPosition = 0;
    private readonly ILog _logger;

    public SslVpnLogViewModel(INamedLoggerProvider loggerProvider, ITranslations translations)
    {
        _logger = loggerProvider.GetLogger(nameof(SslVpnLogViewModel));
        _translations = translations;
        _currentDay = DateTime.Now.ToString("yyyyMMdd");
    }

    /// <summary>
    /// LoadLogs must run first because it sets _logFile, whose directory the watcher uses.
    /// </summary>
    internal async Task Initialize()
    {
        await LoadLogs();
        InitWatcher();
    }

    private void InitWatcher()
    {
        // The previous day's watcher, if any, stops before the new one starts.
        _watcher?.Dispose();
        // Any .txt file in the log directory triggers a reload, not only today's.
        _watcher = new FileSystemWatcher
        {
            Path = Path.GetDirectoryName(_logFile),
            Filter = "*.txt",
            NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite
        };
        _watcher.Changed += (_, _) =>
        {
            // Debounce logic
            var now = DateTime.Now;
            // Changed is raised on a thread-pool thread, so the load is posted to the UI thread,
            // where _logs changes. Events less than DebounceTime after the last accepted one start
            // no load; their lines are read by the next load, which resumes from the saved offset.
            if (now - _lastReadTime > TimeSpan.FromMilliseconds(DebounceTime))
            {
                _lastReadTime = now;
                Dispatcher.UIThread.InvokeAsync(LoadLogs);
            }
        };
        _watcher.EnableRaisingEvents = true;
    }

    ~SslVpnLogViewModel()
    {
        _watcher.Dispose();
    }

    public async Task LoadLogs()
    {
        // A new day switches to that day's file, reads it from its start and drops the previous
        // day's entries.
        if (_currentDay != DateTime.Now.ToString("yyyyMMdd"))
        {
            _currentDay = DateTime.Now.ToString("yyyyMMdd");
            _logFile = LoggerConfigurationHelper.GetLogPath($"log{_currentDay}.txt");
            _lastProcessedPosition = 0;
            _logs.Clear();
            InitWatcher();
        }
        _logFile = LoggerConfigurationHelper.GetLogPath($"log{_currentDay}.txt");
        if (!File.Exists(_logFile))
            return;
        await using var fs = new FileStream(_logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var sr = new StreamReader(fs);
        fs.Seek(_lastProcessedPosition, SeekOrigin.Begin);
        // Only whole lines are read: a line the logger has not finished writing is left for the
        // next load.
        var text = await sr.ReadToEndAsync();
        // Example: text a\nb\nc keeps a\nb\n; with no newline LastIndexOf gives -1, so nothing is
        // kept. The offset counts bytes, so it advances by the UTF-8 byte count of the kept text.
        var completeLines = text[..(text.LastIndexOf('\n') + 1)];
        foreach (var jsonLine in completeLines.Split('\n'))
        {
            try
            {
                // This skips other log lines, and the empty piece after the last newline, before
                // parsing.
                if (!jsonLine.Contains("@SslVpnLogModel"))
                    continue;
                    
                var logModel = JsonSerializer.Deserialize<LogModel>(jsonLine);
                if (logModel.Properties.TryGetValue(nameof(SslVpnLogModel), out var propertyValue))
                {
                    var embeddedJson = propertyValue.GetRawText();
                    var sslVpnLogModel = JsonSerializer.Deserialize<SslVpnLogModel>(embeddedJson);
                    _logs.Add(sslVpnLogModel);
                }
            }
            catch (JsonException jsonException)
            {
                // Only JSON errors are caught here, so one bad line is logged and the remaining
                // lines still load.
                _logger.Log(ELogSeverity.Error, jsonException, "Failed to deserialize SslVpnLogModel.");
            }
        }
        // Saves the offset for the next read, just after the last whole line.
        _lastProcessedPosition += System.Text.Encoding.UTF8.GetByteCount(completeLines);
        
        FilterLogs();
    }

    private async Task FilterLogs()
    {
        try
        {
            // With a filter set, null entries are dropped and names match case-insensitively
            // anywhere in the text.
            ObservableCollection<SslVpnLogModel> filtered = string.IsNullOrEmpty(_filterText)
                ? new ObservableCollection<SslVpnLogModel>(_logs)
                : new(_logs.Where(x => x is not null && x.Name.Contains(_filterText, StringComparison.OrdinalIgnoreCase)));
            await Dispatcher.UIThread.InvokeAsync(() => FilteredLogs = new ObservableCollection<SslVpnLogModel>(filtered.OrderByDescending(x => x.Date)));
            this.RaisePropertyChanged(nameof(LogCountText));
        }
        catch (Exception e)
        {
            _logger.Log(ELogSeverity.Error, e, "Error while filtering logs.");
        }
    }
}

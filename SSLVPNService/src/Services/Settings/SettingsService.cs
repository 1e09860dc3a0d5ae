/*
 * Reads and writes the module's settings as JSON in one local file and keeps the current logging
 * level in memory. GetSettingsAsync creates the file with defaults when it is missing.
 * ApplySavedSettingsAsync uses it to load the stored level into the field that GetLoggingLevel
 * returns. Until ApplySavedSettingsAsync or SetLoggingLevelAsync runs, that field holds
 * Information.
 */
using System.Text.Json;

using LanguageExt.Common;

using Serilog.Events;

using SSLVPNCommon.Extensions;
using SSLVPNCommon.Extensions.Exceptions;

using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;

using SSLVPNService.Extensions.Exceptions;
using SSLVPNService.Services.Settings.Interfaces;

using Error = SSLVPNCommon.Extensions.Exceptions.Error;

namespace SSLVPNService.Services.Settings;

public class SettingsService : ISettingsService
{
	private LogEventLevel _loggingLevel = LogEventLevel.Information;

	private readonly ILog _logger;
	private readonly System.IO.Abstractions.IFileSystem _fileSystem;

	public SettingsService(INamedLoggerProvider loggerProvider, System.IO.Abstractions.IFileSystem fileSystem)
	{
		_logger = loggerProvider.GetLogger("SettingsService");
		_fileSystem = fileSystem;

		_logger.LogDebugDump("Created.");
	}

	public async Task<Result<SslVpnSettings>> GetSettingsAsync()
	{
		var settingsFilePath = Storage.LocalFiles.GetSslVpnModuleSettingsPath();

		// Only a missing file triggers writing defaults. An existing empty or malformed file is a
		// failed read, like an unreadable one.
		if(!_fileSystem.File.Exists(settingsFilePath))
		{
			_logger.Log(ELogSeverity.Info, "Settings file does not exist or is empty, creating default settings.");
			var defaultSettings = new SslVpnSettings();
			// A write failure here throws InternalException out of GetSettingsAsync instead of
			// returning a failed Result.
			await SaveSettingsAsync(defaultSettings);

			return new Result<SslVpnSettings>(defaultSettings);
		}

		try {
			using var stream = _fileSystem.File.Open(settingsFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
			// A file holding the JSON literal null deserializes to null and is reported as a parse
			// failure; an empty or invalid file throws JsonException instead.
			var settings = await JsonSerializer.DeserializeAsync<SslVpnSettings>(stream);
			if(settings is null)
			{
				_logger.Log(ELogSeverity.Error, "Failed to parse settings file.");
				return new Result<SslVpnSettings>(new InternalException(Error.SettingsReadFailed, "Could not parse settings file."));
			}

			return new Result<SslVpnSettings>(settings);
		}
		catch (Exception ioEx) when (ioEx is IOException or JsonException) {
			_logger.Log(ELogSeverity.Error, ioEx, "Failed to read settings file.");
			return new Result<SslVpnSettings>(new InternalException(Error.SettingsReadFailed, "Could not read settings file."));
		}
	}


	public async Task SetLoggingLevelAsync(LogEventLevel level)
	{
		// The in-memory level changes before the write, so it stays changed even if saving throws.
		// The file is replaced by a settings object with only LogLevel set, so any other settings
		// go back to their SslVpnSettings defaults.
		_loggingLevel = level;
		_logger.LogDebugDump("Setting log level.", new { LogLevel = level });

		var settings = new SslVpnSettings
		{
			LogLevel = level,
		};

		await SaveSettingsAsync(settings);
	}

	public LogEventLevel GetLoggingLevel()
	{
		// Returns the cached level and never reads the file.
		return _loggingLevel;
	}

	public async Task ApplySavedSettingsAsync()
	{
		_logger.LogDebugDump("Applying saved settings to application.");
		// Any read or parse failure, or defaults that cannot be written, falls back to the default
		// level rather than failing startup.
		try {
			_loggingLevel = (await GetSettingsAsync()).Match((settings) => settings.LogLevel, (_) => new SslVpnSettings().LogLevel);
		}
		catch (InternalException) {
			_loggingLevel = new SslVpnSettings().LogLevel;
		}
	}

	private async Task SaveSettingsAsync(SslVpnSettings settings)
	{
		var settingsFilePath = Storage.LocalFiles.GetSslVpnModuleSettingsPath();

		try {
			_logger.LogDebugDump("Writing settings.", new { Settings = settings, File = settingsFilePath });
			// FileMode.Create truncates an existing file, and FileShare.None blocks other opens
			// while writing. Only IOException is converted to InternalException.
			using var settingsFile = _fileSystem.File.Open(settingsFilePath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
			await JsonSerializer.SerializeAsync(settingsFile, settings);
		}
		catch (IOException ioEx) {
			_logger.Log(ELogSeverity.Error, ioEx, "Failed to write settings to file.");
			throw new InternalException(Error.SettingsWriteFailed, "Could not write settings to file.");
		}
	}
}

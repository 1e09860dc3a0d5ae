/*
 * Picks today's writable log file in a directory and deletes older ones beyond the retention
 * count. A name is a prefix, eight digits for the local date, an optional underscore with a
 * sequence of three or more digits, then the extension. GetLogFile parses existing names with
 * SelectMatches, probes candidates with CanAccessFile and removes surplus files through
 * TryDeletingFile.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;


namespace SharedLogging;

public static class RollingFileHelper
{
    private const string PeriodMatchGroup = "period";
    private const string SequenceNumberMatchGroup = "sequence";

    public static FileInfo? GetLogFile(DirectoryInfo directory, string filenamePattern)
    {
        // For example, "app.log" gives prefix "app" and suffix ".log".
        var filenamePrefix = Path.GetFileNameWithoutExtension(filenamePattern);
        var filenameSuffix = Path.GetExtension(filenamePattern);

        var filenameMatcher =
            new Regex("^" + Regex.Escape(filenamePrefix) +
                      "(?<period>[0-9]{" + "yyyyMMdd".Length + "})(_(?<sequence>[0-9]{3,}))?" +
                      Regex.Escape(filenameSuffix) + "$", RegexOptions.Compiled);

        // Creates the directory when missing, so the listing below cannot fail on it; nothing
        // changes if it already exists.
        directory.Create();

        // The wildcard only pre-filters; names the regex rejects map to null and OfType drops
        // them.
        var existingFiles =
            directory.GetFiles(filenamePrefix + "*" + filenameSuffix)
                .Select(fi => SelectMatches(fi.Name, filenameMatcher)!)
                .OfType<RollingFile>()
                .ToList();

        var currentCheckPeriod = DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);

        var latestForThisPeriod =
            existingFiles
                .Where(rf => rf.Period == currentCheckPeriod)
                .OrderByDescending(rf => rf.SeqNumber)
                .FirstOrDefault();

        var sequenceNumber = latestForThisPeriod?.SeqNumber;
        
        const int MaxAttempts = 3;
        FileInfo? currentFile = null;

        for (var attempt = 0; attempt < MaxAttempts; attempt++)
        {
            // Starts from today's highest sequence and reuses that file if it can be opened; no
            // file today means null, the name without a suffix. If that is locked, null becomes 1
            // ("_001"), then 2, so there are three tries before giving up with null.
            var candidate = GetNextFile(sequenceNumber);
            if (CanAccessFile(candidate))
            {
                currentFile = candidate;
                break;
            }

            sequenceNumber = (sequenceNumber ?? 0) + 1;
        }

        if (currentFile == null)
            return null;

        var currentFilename = currentFile.Name;

        // Sorts newest first by date, then by sequence, so a file without a suffix comes after
        // suffixed ones of the same date. The current file is excluded and 29 others are kept, so
        // 30 files remain, counted per file and not per day.
        var filesToTidy = existingFiles
            .OrderByDescending(rf => rf.Period)
            .ThenByDescending(rf => rf.SeqNumber)
            .Where(rf => !rf.Filename.Equals(currentFilename, StringComparison.OrdinalIgnoreCase))
            .Skip(Targets.RollingFileTarget.DefaultRollingLogFileMaxDayRetention - 1);

        foreach (var file in filesToTidy)
        {
            // Deletion failures are ignored, so such files are tried again on a later call.
            TryDeletingFile(Path.Combine(directory.FullName, file.Filename));
        }

        return currentFile;

        FileInfo GetNextFile(int? sequenceNumber)
        {
            var suffix = sequenceNumber == null ? string.Empty : ("_" + sequenceNumber.Value.ToString("000", System.Globalization.CultureInfo.InvariantCulture));
            return new FileInfo(Path.Combine(directory.FullName, filenamePrefix + currentCheckPeriod + suffix + filenameSuffix));
        }
    }

    private static RollingFile? SelectMatches(string filename, Regex filenameMatcher)
    {
        var match = filenameMatcher.Match(filename);
        if (!match.Success)
            return null;

        var period = match.Groups[PeriodMatchGroup].Value;
        var sequenceGroup = match.Groups[SequenceNumberMatchGroup];

        var sequenceNumber = sequenceGroup.Captures.Count == 0
            ? (int?)null
            : int.Parse(sequenceGroup.Value, System.Globalization.CultureInfo.InvariantCulture);

        return new RollingFile(filename, period, sequenceNumber);
    }

    [DebuggerDisplay("{Filename}")]
    private sealed record RollingFile(string Filename, string Period, int? SeqNumber);
    
    /// <summary>
    /// OpenOrCreate creates the candidate as an empty file if it is absent. A sharing or lock
    /// violation means another writer holds it; any other I/O error is rethrown.
    /// </summary>
    private static bool CanAccessFile(FileInfo file)
    {
        try
        {
            using FileStream _ = file.Open(FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
            return true;
        }
        catch (IOException ex)
        {
            if (ex.HResult == unchecked((int)0x80070020) || // ERROR_SHARING_VIOLATION
                ex.HResult == unchecked((int)0x80070021)) // ERROR_LOCK_VIOLATION
                return false;

            throw;
        } 
    }

    private static void TryDeletingFile(string filename)
    {
        try
        {
            File.Delete(filename);
        }
        catch (Exception) // NOSONAR
        {
            // Nothing to do
        }
    }
}

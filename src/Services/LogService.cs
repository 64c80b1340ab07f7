/*
 * Writes timestamped, levelled lines to one log file per local date and reads them back for
 * display, search and parsing into LogEntry objects. Writes and clears on one instance run one at
 * a time through a single SemaphoreSlim. Messages are flattened to one line before writing, so
 * each file line is one entry that ParseLine can match. Reads use today's file or a named file
 * inside the logs folder.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using TicketPrinterAgent.Helpers;
using TicketPrinterAgent.Models;

namespace TicketPrinterAgent.Services;

public class LogService
{
    public string LogsDirectory => AppPaths.LogsDirectory;
    public string LogFile => GetTodayLogFilePath();

    /// <summary>
    /// Guards WriteAsync and ClearLogsAsync; reads do not take it.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    public async Task InfoAsync(string message)
    {
        await WriteAsync("INFO", message);
    }

    public async Task WarnAsync(string message)
    {
        await WriteAsync("WARN", message);
    }

    /// <summary>
    /// With an exception two ERROR lines are written: the type name and message, then the flattened
    /// ex.ToString() with its stack trace.
    /// </summary>
    public async Task ErrorAsync(string message, Exception? ex = null)
    {
        var detail = ex is null
            ? message
            : $"{message} | {ex.GetType().Name}: {ex.Message}";

        await WriteAsync("ERROR", detail);

        if (ex is not null)
        {
            await WriteAsync("ERROR", NormalizeMessage(ex.ToString()));
        }
    }

    /// <summary>
    /// Text sort, descending: for ticket-agent-yyyy-MM-dd.log names this puts the newest date
    /// first.
    /// </summary>
    public Task<List<string>> GetLogFileNamesAsync()
    {
        Directory.CreateDirectory(AppPaths.LogsDirectory);

        var files = Directory.GetFiles(AppPaths.LogsDirectory, "*.log")
            .Select(Path.GetFileName)
            .Where(fileName => !string.IsNullOrWhiteSpace(fileName))
            .Cast<string>()
            .OrderByDescending(fileName => fileName)
            .ToList();

        return Task.FromResult(files);
    }

    public async Task<List<string>> GetRecentLinesAsync(int maxLines = 300)
    {
        return await GetLogLinesAsync(null, maxLines, null);
    }

    /// <summary>
    /// Lines that do not match the expected format come back as RAW entries rather than being
    /// dropped.
    /// </summary>
    public async Task<List<LogEntry>> GetRecentEntriesAsync(int maxLines = 300)
    {
        var lines = await GetRecentLinesAsync(maxLines);

        return lines
            .Select(ParseLine)
            .ToList();
    }

    public async Task<string> GetRecentTextAsync(int maxLines = 300)
    {
        return await GetLogTextAsync(null, maxLines, null);
    }

    public async Task<string> GetLogTextAsync(string? fileName, int? maxLines, string? searchText)
    {
        var lines = await GetLogLinesAsync(fileName, maxLines, searchText);

        if (lines.Count == 0)
        {
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                return $"No se encontraron coincidencias para: {searchText}";
            }

            return "El archivo de log está vacío o todavía no hay registros.";
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Files are emptied rather than deleted, so they still appear in GetLogFileNamesAsync.
    /// </summary>
    public async Task ClearLogsAsync()
    {
        await _semaphore.WaitAsync();

        try
        {
            Directory.CreateDirectory(AppPaths.LogsDirectory);

            var logFiles = Directory.GetFiles(AppPaths.LogsDirectory, "*.log");

            foreach (var logFile in logFiles)
            {
                await File.WriteAllTextAsync(logFile, string.Empty);
            }
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public Task OpenLogsFolderAsync()
    {
        Directory.CreateDirectory(AppPaths.LogsDirectory);

        Process.Start(new ProcessStartInfo
        {
            FileName = AppPaths.LogsDirectory,
            UseShellExecute = true
        });

        return Task.CompletedTask;
    }

    private async Task WriteAsync(string level, string message)
    {
        await _semaphore.WaitAsync();

        try
        {
            Directory.CreateDirectory(AppPaths.LogsDirectory);

            var safeMessage = NormalizeMessage(message);
            // Local time, matching the local date used in the file name.
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {safeMessage}";

            await File.AppendAllTextAsync(GetTodayLogFilePath(), line + Environment.NewLine);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Filtering runs before the limit, so maxLines counts matches: 1000 lines with 40 containing
    /// "error" and maxLines 300 return all 40. A null, zero or negative maxLines keeps every line;
    /// reverse, take, reverse keeps the last lines in file order.
    /// </summary>
    private async Task<List<string>> GetLogLinesAsync(string? fileName, int? maxLines, string? searchText)
    {
        Directory.CreateDirectory(AppPaths.LogsDirectory);

        var path = ResolveLogFilePath(fileName);

        if (!File.Exists(path))
        {
            return new List<string>();
        }

        IEnumerable<string> lines = await File.ReadAllLinesAsync(path);

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            lines = lines.Where(line => line.Contains(searchText.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        if (maxLines.HasValue && maxLines.Value > 0)
        {
            lines = lines.Reverse().Take(maxLines.Value).Reverse();
        }

        return lines.ToList();
    }

    private static string GetTodayLogFilePath()
    {
        var fileName = $"ticket-agent-{DateTime.Now:yyyy-MM-dd}.log";
        return Path.Combine(AppPaths.LogsDirectory, fileName);
    }

    /// <summary>
    /// Path.GetFileName drops any directory part, so "..\old\x.log" reads x.log in the logs folder.
    /// </summary>
    private static string ResolveLogFilePath(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return GetTodayLogFilePath();
        }

        var safeFileName = Path.GetFileName(fileName);
        return Path.Combine(AppPaths.LogsDirectory, safeFileName);
    }

    /// <summary>
    /// CR and LF each become a space, so "a\r\nb" becomes "a  b"; null or whitespace gives an empty
    /// string.
    /// </summary>
    private static string NormalizeMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return string.Empty;
        }

        return message
            .Replace("\r", " ")
            .Replace("\n", " ")
            .Trim();
    }

    /// <summary>
    /// Unmatched lines become RAW with DateTime.MinValue; a matched line with an unparsable date
    /// also gets MinValue, since a failed TryParseExact leaves its out value at default.
    /// </summary>
    private static LogEntry ParseLine(string line)
    {
        var match = LogRegex.Match(line);

        if (!match.Success)
        {
            return new LogEntry
            {
                Date = DateTime.MinValue,
                Level = "RAW",
                Message = line,
                RawLine = line
            };
        }

        var dateText = match.Groups["date"].Value;
        var level = match.Groups["level"].Value;
        var message = match.Groups["message"].Value;

        DateTime.TryParseExact(
            dateText,
            "yyyy-MM-dd HH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out var parsedDate
        );

        return new LogEntry
        {
            Date = parsedDate,
            Level = level,
            Message = message,
            RawLine = line
        };
    }

    /// <summary>
    /// The lazy groups stop at the first closing bracket, so brackets inside the message stay in
    /// the message group.
    /// </summary>
    private static readonly Regex LogRegex = new(
        @"^\[(?<date>.*?)\]\s\[(?<level>.*?)\]\s(?<message>.*)$",
        RegexOptions.Compiled
    );
}

/*
 * Plain data shape for one log record, with properties kept as raw JsonElement values so their
 * types need not be known.
 */
using System.Text.Json;

namespace SharedLogging;

public class LogModel
{
    public DateTime Timestamp { get; set; }

    public string? Level { get; set; }

    public string? MessageTemplate { get; set; }

    public Dictionary<string, JsonElement>? Properties { get; set; }

    public string? SourceContext { get; set; }
}

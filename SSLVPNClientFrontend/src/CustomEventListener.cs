/*
 * Listens to runtime event sources and turns each written event into one text line for a debug
 * trace. The two HTTP sources are enabled at every level, and all other sources only for errors.
 * OnEventWritten builds the line from the timestamp, a fixed-width level tag, the event id and
 * name, the payload as name: value pairs via DumpThing, and any activity ids, then hands it to
 * OutputTrace.
 */
using System.Collections;
using System.Diagnostics.Tracing;
using System.Runtime.CompilerServices;
using System.Text;


namespace SSLVPNClientFrontend;

/// <summary>
/// Register as an event listener to get messages with timestamps and a serialized format.
/// https://github.com/dotnet/runtime/blob/main/src/libraries/System.Net.Http/tests/UnitTests/DiagnosticsTest.cs
/// </summary>
internal sealed class CustomEventListener : EventListener
{
    private static void OutputTrace(string message)
    {
        try
        {
        }
        catch
        {
            //do nothing as console is only an out for debugging
        }
    }

    protected override void OnEventSourceCreated(EventSource eventSource)
    {
        OutputTrace($"Created source: {eventSource.Name}");

        // Enabling at LogAlways puts no level filter on these two sources, so verbose and
        // informational events arrive too.
        if (eventSource.Name is "System.Net.Http" or
            "Private.InternalDiagnostics.System.Net.Http")
        {
            // enable with logAlways so we can access events even when counters are disabled.
            EnableEvents(eventSource, EventLevel.LogAlways);
        }
        else
        {
            EnableEvents(eventSource, EventLevel.Error);
        }
    }

    protected override void OnEventWritten(EventWrittenEventArgs eventData)
    {
        // Counter events are skipped so their periodic payloads do not flood the trace.
        if (eventData.EventName == "EventCounters") return;

        var builder = new StringBuilder(256)
            .Append('[')
            .Append(eventData.TimeStamp.ToString("yyyy-MM-dd HH:mm:ss.fff"))
            .Append("] ")
            .Append(ToLevel(eventData.Level))
            .Append(" [")
            .Append(eventData.EventId)
            .Append(' ')
            .Append(eventData.EventName)
            .Append("] ");

        if (eventData.Payload != null &&
            eventData.PayloadNames != null)
        {
            // Zip pairs each payload name with its value as a two-item tuple; DumpThing then
            // writes, for example, "scheme: https, port: 443".
            DumpThing(builder, eventData.PayloadNames.Zip(eventData.Payload));
        }

        if (eventData.ActivityId != Guid.Empty)
        {
            builder.Append(", ActivityId: ").Append(eventData.ActivityId);
        }

        if (eventData.RelatedActivityId != Guid.Empty)
        {
            builder.Append(", RelatedActivityId: ").Append(eventData.RelatedActivityId);
        }

        try
        {
            OutputTrace(builder.ToString());
        }
        catch
        {
            //ignore since this is out put to debug console
        }
    }

    /// <summary>
    /// Recursively appends a payload value: strings as they are, pairs as key: value, other
    /// sequences separated by commas, and anything else through its ToString. A null value appends
    /// nothing.
    /// </summary>
    static void DumpThing(StringBuilder builder, object thing)
    {
        switch (thing)
        {
            // Strings match before IEnumerable; otherwise a string would be written one char at a
            // time with commas between.
            case string str:
                builder.Append(str);
                break;
            // A pair with a null item skips this case and falls through to default, which prints
            // the tuple itself, e.g. "(status, )".
            case ITuple { Length: 2 } tuple when tuple[0] is not null && tuple[1] is not null:
                builder.Append(tuple[0]).Append(": ");
                DumpThing(builder, tuple[1]);
                break;
            case KeyValuePair<string, object?> kvp:
                builder.Append(kvp.Key).Append(": ");
                DumpThing(builder, kvp.Value);
                break;
            case IEnumerable enumerable:
                bool second = false;
                foreach (object elem in enumerable)
                {
                    if (second) builder.Append(", ");
                    DumpThing(builder, elem);
                    second = true;
                }
                break;
            default:
                builder.Append(thing);
                break;
        }
    }

    /// <summary>
    /// Each tag is seven characters wide so the columns after it line up; any other level, such as
    /// Verbose, becomes [DEBUG].
    /// </summary>
    static string ToLevel(EventLevel level) => level switch
    {
        EventLevel.Error => "[ERROR]",
        EventLevel.Warning => "[WARN] ",
        EventLevel.Informational => "[INFO] ",
        _ => "[DEBUG]"
    };
}

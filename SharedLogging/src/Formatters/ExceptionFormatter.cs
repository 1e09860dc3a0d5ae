/*
 * Builds a multi-line text report of an exception and of each exception in its InnerException
 * chain, one block per exception. Each block names the type and lists the message, target method,
 * declaring type, assembly, assembly file path and source, plus the stack trace when there is one.
 * GetTargetSiteInfo supplies the method and assembly fields, and IndentText lines up multi-line
 * messages under their first line.
 */
using System.Text;

namespace SharedLogging.Formatters;

internal static class ExceptionFormatter
{
    public static string Format(Exception exception)
    {
        var messageBuilder = new StringBuilder();

        // Walks from the outer exception inward until InnerException is null, so blocks appear
        // outermost first.
        for (var currentException = exception; currentException != null; currentException = currentException.InnerException)
        {
            messageBuilder.Append(FormatSingleException(currentException));

            // An AggregateException with two or more inner exceptions has the others written out
            // as well. The first of them is also its InnerException, which the loop writes next.
            if (currentException is AggregateException { InnerExceptions.Count: >= 2 } aggregateException)
            {
                // Only each extra exception itself is written here; its own InnerException chain
                // is not followed.
                foreach (var subException in aggregateException.InnerExceptions.Skip(1))
                {
                    messageBuilder.Append(FormatSingleException(subException));
                }
            }
        }

        return messageBuilder.ToString();
    }

    /// <summary>
    /// Drops empty lines and joins the rest with newlines, with no trailing newline; for example,
    /// "a\n\nb" with indent 2 and indentFirstLine false gives "a", a newline, then "  b".
    /// </summary>
    private static string IndentText(string message, int indentSize, bool indentFirstLine)
    {
        var resultBuilder = new StringBuilder(message.Length);
        var spaces = new string(' ', indentSize);
        // Becomes false once the first line is written.
        var isFirstLine = true;

        using (var reader = new StringReader(message))
        {
            while (reader.ReadLine() is { } line)
            {
                if (line.Length > 0)
                {
                    if (!isFirstLine)
                        resultBuilder.AppendLine();
                    
                    if (!isFirstLine || indentFirstLine)
                        resultBuilder.Append(spaces);
                    
                    resultBuilder.Append(line);
                    isFirstLine = false;
                }
            }
        }

        return resultBuilder.ToString();
    }

    private static string FormatSingleException(Exception exception)
    {
        GetTargetSiteInfo(exception,
            out var assemblyName,
            out var assemblyModulePath,
            out var typeName,
            out var methodName);

        // The message indent of 18 equals the width of the "  Message       : " label, so
        // continuation lines start under the first character of the message.
        var builder = new StringBuilder(512)
                  .AppendLine(exception.GetType().FullName)
                  .Append("  Message       : ")
                  .AppendLine(IndentText(exception.Message, 18, false))
                  .Append("  Method        : ")
                  .AppendLine(methodName)
                  .Append("  Type          : ")
                  .AppendLine(typeName)
                  .Append("  Assembly      : ")
                  .AppendLine(assemblyName)
                  .Append("  Assembly path : ")
                  .AppendLine(assemblyModulePath)
                  .Append("  Source        : ")
                  .AppendLine(exception.Source);

        // StackTrace is null for an exception that was never thrown, and the label is then left
        // out too.
        if (exception.StackTrace is not null)
            builder.AppendLine("  Stack trace   :").AppendLine(exception.StackTrace);

        return builder.ToString();
    }

    private static void GetTargetSiteInfo(
        Exception exception,
        out string assemblyName,
        out string assemblyModulePath,
        out string typeName,
        out string methodName)
    {
        var targetSite = exception.TargetSite;

        // When there is no target site, or it has no reflected type, all four fields become
        // "<unknown>".
        if (targetSite?.ReflectedType != null)
        {
            var type = targetSite.ReflectedType;
            var assembly = type.Assembly;
            var assemblyModule = assembly.ManifestModule;

            methodName = targetSite.Name;
            typeName = type?.FullName;
            assemblyName = assembly?.FullName;
            assemblyModulePath = assemblyModule.FullyQualifiedName;
        }
        else
        {
            assemblyName = "<unknown>";
            assemblyModulePath = "<unknown>";
            typeName = "<unknown>";
            methodName = "<unknown>";
        }
    }
}

/*
 * Renders an exception and its InnerException chain as text blocks, one per exception, each giving
 * the type, message, target method, its reflected type and assembly, the source and the stack
 * trace. Format walks the chain, FormatSingleException builds each block with reflection details
 * from GetTargetSiteInfo, and IndentText aligns multi-line messages under the label column.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace SharedLogging.Logging.Formatters;

internal static class ExceptionFormatter
{
    public static string Format(Exception exception)
    {
        var result = new StringBuilder();

        for (var ex = exception; ex != null; ex = ex.InnerException)
        {
            result.Append(FormatSingleException(ex));
            // For an AggregateException holding two or more exceptions, each one is also written
            // as a single block, without its own inner chain. The loop then continues with
            // InnerException.
            if (ex is AggregateException aex && aex.InnerExceptions.Count >= 2)
                foreach (var inner in aex.InnerExceptions) result.Append(FormatSingleException(inner));
        }

        return result.ToString();
    }

    /// <summary>
    /// Drops empty lines and joins the rest with the platform newline. Every line after the first
    /// is prefixed with indentSize spaces, and so is the first line when indentFirstLine is set.
    /// </summary>
    private static string IndentText(string message, int indentSize, bool indentFirstLine)
    {
        var indentedMessage = new StringBuilder(message.Length);
        var indent = new string(' ', indentSize);
        var first = true;

        using var reader = new StringReader(message);
        while (true)
        {
            var line = reader.ReadLine();
            if (line == null)
                break;
            if (line.Length == 0)
                continue;

            if (!first) indentedMessage.AppendLine();
            if (!first || indentFirstLine) indentedMessage.Append(indent);
            indentedMessage.Append(line);

            first = false;
        }

        return indentedMessage.ToString();
    }

    private static string FormatSingleException(Exception exception)
    {
        GetTargetSiteInfo(exception, out var assemblyName, out var assemblyModulePath, out var typeName,
            out var methodName);
        // Message continuation lines are indented 18 spaces, the width of "  Message       : ", so
        // they line up under the first line. Line breaks in this block are always \r\n, whatever
        // the platform.
        return FormattableString.Invariant(
            $"{exception.GetType().FullName}\r\n  Message       : {IndentText(exception.Message, 18, false)}\r\n  Method        : {methodName}\r\n  Type          : {typeName}\r\n  Assembly      : {assemblyName}\r\n  Assembly path : {assemblyModulePath}\r\n  Source        : {exception.Source}\r\n  Stack trace   :\r\n{exception.StackTrace}\r\n"
        );
    }

    private static void GetTargetSiteInfo(
        Exception exception,
        out string assemblyName,
        out string assemblyModulePath,
        out string typeName,
        out string methodName
    )
    {
        var targetSite = exception.TargetSite;

        // TargetSite is null for an exception object that was never thrown, for example; in that
        // case all four fields read "<unknown>".
        if (targetSite?.ReflectedType != null)
        {
            var reflectedType = targetSite.ReflectedType;
            var assembly = reflectedType.Assembly;
            var module = assembly.ManifestModule;

            methodName = targetSite.Name;
            typeName = reflectedType?.FullName;
            assemblyName = assembly?.FullName;
            assemblyModulePath = module.FullyQualifiedName;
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

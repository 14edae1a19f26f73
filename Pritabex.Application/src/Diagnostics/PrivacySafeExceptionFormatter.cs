using System.Diagnostics;
using System.Text;

namespace Pritabex.Application.Diagnostics;

/// <summary>
/// Writes an exception as types, HResults and method frames only. Messages, data and file paths
/// are left out because they can hold secrets or the user's name.
/// </summary>
public static class PrivacySafeExceptionFormatter
{
    public static string Format(Exception? exception)
    {
        if (exception is null)
        {
            return "(bez iznimke)";
        }

        var builder = new StringBuilder();
        Append(builder, exception, 0);
        return builder.ToString().TrimEnd();
    }

    private static void Append(StringBuilder builder, Exception exception, int depth)
    {
        var indent = new string(' ', depth * 2);
        builder.Append(indent)
            .Append(exception.GetType().FullName)
            .Append(" (HResult 0x")
            .Append(exception.HResult.ToString("X8"))
            .AppendLine(")");
        // Without file info the frames carry no source paths.
        foreach (var frame in new StackTrace(exception, false).GetFrames())
        {
            var method = frame.GetMethod();
            builder.Append(indent).Append("   at ")
                .Append(method is null ? "<nepoznato>" : $"{method.DeclaringType?.FullName}.{method.Name}")
                .AppendLine();
        }

        var inner = exception is AggregateException aggregate
            ? aggregate.InnerExceptions
            : (IEnumerable<Exception>)(exception.InnerException is null ? [] : [exception.InnerException]);
        foreach (var innerException in inner)
        {
            builder.Append(indent).AppendLine(" --->");
            Append(builder, innerException, depth + 1);
        }
    }
}

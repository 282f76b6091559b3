using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Win32;

namespace QuabeNix;

/// <summary>Small conversions and checks that the agent calls on common types.</summary>
public static class Extensions
{
    public static T[] AsArray<T>(this IEnumerable<T> items) => items as T[] ?? items?.ToArray();

    /// <summary>A DateTime as is; a string in the round-trip form or in WMI's DMTF form.</summary>
    public static DateTime AsDateTime(this object value)
    {
        if (value is DateTime dateTime)
            return dateTime;
        var text = value.AsString();
        if (Regex.IsMatch(text ?? "", @"^\d{14}\.\d{6}[+-]"))
            return DateTime.SpecifyKind(ManagementDateTimeConverter.ToDateTime(text), DateTimeKind.Local);
        return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    }

    public static DateTime? AsDateTime0(this string value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var result) ? result : null;

    public static T? AsEnum0<T>(this string value) where T : struct =>
        Enum.TryParse(value, true, out T result) && Enum.IsDefined(typeof(T), result) ? result : null;

    public static Guid AsGuid(this string value) => Guid.TryParse(value, out var result) ? result : Guid.Empty;

    public static int AsInt(this string value, int defaultValue = 0) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;

    public static int AsInt(this uint value) => checked((int)value);

    /// <summary>Parses a row id class (such as DeploymentId) from the text that AsString wrote; null when empty.</summary>
    public static T AsRowId<T>(this string value) where T : class =>
        value.IsEmpty() ? null : (T)Activator.CreateInstance(typeof(T), long.Parse(value, CultureInfo.InvariantCulture));

    public static T Assert<T>(this T value) where T : class => Assertion.NotNull(value);

    public static T AssertNotNull<T>(this T value) where T : class => Assertion.NotNull(value);

    public static string AsString(this object value) => value switch
    {
        null => null,
        DBNull => null,
        string text => text,
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()
    };

    public static Task AsTask(this WaitHandle handle)
    {
        var completion = new TaskCompletionSource<bool>();
        RegisteredWaitHandle registration = null;
        registration = ThreadPool.RegisterWaitForSingleObject(handle, (_, _) =>
        {
            registration?.Unregister(null);
            completion.TrySetResult(true);
        }, null, Timeout.Infinite, true);
        return completion.Task;
    }

    public static TimeSpan AsTimeSpan(this string value) => value.AsTimeSpan0() ?? default;

    public static TimeSpan? AsTimeSpan0(this string value) =>
        TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out var result) ? result : null;

    public static DateTime? AsUniversalTime(this DateTime? value) => value?.AsUniversalTime();

    public static DateTime AsUniversalTime(this DateTime value) =>
        value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : value.ToUniversalTime();

    public static Version AsVersion(this string value) => Version.TryParse(value, out var result) ? result : null;

    public static XElement AsXElement(this string value) => value.IsEmpty() ? null : XElement.Parse(value);

    public static byte[] Base64Decode(this string value) => Convert.FromBase64String(value);

    public static string Base64Encode(this byte[] bytes) => Convert.ToBase64String(bytes);

    public static TimeSpan Elapsed(this DateTime value) =>
        value.Kind == DateTimeKind.Utc ? DateTime.UtcNow - value : DateTime.Now - value;

    public static bool EqualsIgnoreCaseOrdinal(this string value, string other) =>
        string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

    public static WaitHandle GetExitWaitHandle(this Process process) =>
        new ManualResetEvent(false) { SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(process.Handle, false) };

    public static string GetStringValue(this RegistryKey key, string name, string defaultValue) =>
        key.GetValue(name) as string ?? defaultValue;

    public static IEnumerable<Exception> GetInnerExceptions(this Exception ex)
    {
        for (var inner = ex; inner != null; inner = inner.InnerException)
        {
            yield return inner;
            if (inner is AggregateException aggregate)
                foreach (var each in aggregate.InnerExceptions.SelectMany(GetInnerExceptions))
                    yield return each;
        }
    }

    public static IEnumerable<byte> ReadToEnd(this Stream stream)
    {
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    public static bool IsEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

    public static bool IsEmpty(this string value) => string.IsNullOrEmpty(value);

    public static bool IsNotEmpty(this string value) => !string.IsNullOrEmpty(value);

    public static bool IsNull(this object value) => value == null;

    public static bool IsOneOf<T>(this T value, params T[] values) => values.Contains(value);

    public static string JoinLines(this IEnumerable<string> lines) => string.Join(Environment.NewLine, lines);

    public static void OpenFolderInExplorer(this DirectoryInfo folder) => Process.Start(folder.FullName);

    /// <summary>The value itself, as object, so that the object conversions above apply to it.</summary>
    public static object Reflect(this object value) => value;

    public static void Rethrow(this Exception ex) => ExceptionDispatchInfo.Capture(ex).Throw();

    /// <summary>The first exception inside aggregate and target-invocation wrappers.</summary>
    public static Exception StripWrapperExceptions(this Exception ex)
    {
        while (ex is AggregateException { InnerExceptions.Count: 1 } or System.Reflection.TargetInvocationException && ex.InnerException != null)
            ex = ex.InnerException;
        return ex;
    }

    public static string SubstringAfter(this string value, string separator)
    {
        var index = value.IndexOf(separator, StringComparison.Ordinal);
        return index < 0 ? "" : value.Substring(index + separator.Length);
    }

    public static string SubstringBefore(this string value, string separator)
    {
        var index = value.IndexOf(separator, StringComparison.Ordinal);
        return index < 0 ? value : value.Substring(0, index);
    }

    public static string SurroundWithQuotes(this string value) => "\"" + value + "\"";

    public static void ThrowOnArgumentIsEmpty(this string value, string name)
    {
        if (value.IsEmpty())
            throw new ArgumentException("Value cannot be empty.", name);
    }

    public static void ThrowOnArgumentIsNull(this object value, string name) =>
        ContractPreconditions.ThrowOnArgumentIsNull(value, name);

    public static byte[] ToByteArray(this byte[] bytes) => bytes?.ToArray();

    public static string ToRoundTripString(this DateTime value) => value.ToString("o", CultureInfo.InvariantCulture);

    public static string ToString(this bool value, string trueText, string falseText) => value ? trueText : falseText;

    public static bool TryMatch(this Regex regex, string input, out Match match)
    {
        match = regex.Match(input ?? "");
        return match.Success;
    }

    public static void TryThrowIfCancellationRequested(this CancellationToken token) => token.ThrowIfCancellationRequested();

    public static string UrlDecode(this string value) => WebUtility.UrlDecode(value);

    public static string Utf8Decode(this byte[] value) => Encoding.UTF8.GetString(value);

    public static byte[] Utf8Encode(this string value) => Encoding.UTF8.GetBytes(value);

    public static Task WriteFullBufferAsync(this Stream stream, ImmutableArray<byte> bytes)
    {
        var buffer = bytes.ToArray();
        return stream.WriteAsync(buffer, 0, buffer.Length);
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace QuabeNix;

/// <summary>A snapshot of an exception (type, message, data, stack, inner errors) that survives as a string.</summary>
public sealed class Error
{
    private Error(string type, string message, string stackTrace, IReadOnlyList<KeyValuePair<string, string>> data, IReadOnlyList<Error> inner)
    {
        Type = type;
        Message = message;
        StackTrace = stackTrace;
        Data = data;
        Inner = inner;
    }

    public static Error Empty { get; } = new Error("", "", "", new KeyValuePair<string, string>[0], new Error[0]);

    public bool IsEmpty => ReferenceEquals(this, Empty);

    public bool IsNotEmpty => !IsEmpty;

    public string Message { get; }

    /// <summary>The full type name of the captured exception.</summary>
    public string Type { get; }

    public string StackTrace { get; }

    public IReadOnlyList<KeyValuePair<string, string>> Data { get; }

    public IReadOnlyList<Error> Inner { get; }

    public static Error Create(Exception ex)
    {
        var data = ex.Data.Cast<DictionaryEntry>()
                     .Select(entry => new KeyValuePair<string, string>(entry.Key.AsString(), entry.Value.AsString() ?? ""))
                     .ToArray();
        var inner = ex is AggregateException aggregate
            ? aggregate.InnerExceptions.ToArray()
            : ex.InnerException == null ? new Exception[0] : new[] { ex.InnerException };
        return new Error(ex.GetType().FullName, ex.Message ?? "", ex.StackTrace ?? "", data, inner.Select(Create).ToArray());
    }

    /// <summary>Decodes the text of <see cref="EncodeAsString"/>; null or empty text gives <see cref="Empty"/>.</summary>
    public static Error Create(string encoded) =>
        encoded.IsEmpty() ? Empty : Decode(XElement.Parse(encoded, LoadOptions.PreserveWhitespace));

    public string EncodeAsString()
    {
        if (IsEmpty)
        {
            return "";
        }

        // Entitize keeps carriage returns, which XML parsing would otherwise fold into line feeds.
        var text = new StringBuilder();
        using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true, NewLineHandling = NewLineHandling.Entitize }))
        {
            Encode().WriteTo(writer);
        }

        return text.ToString();
    }

    private XElement Encode() =>
        new XElement("Error",
                     new XAttribute("Type", Type),
                     new XElement("Message", Message),
                     Data.Select(pair => new XElement("Data", new XAttribute("Key", pair.Key), pair.Value)),
                     new XElement("StackTrace", StackTrace),
                     Inner.Select(error => error.Encode()));

    private static Error Decode(XElement element) =>
        new Error((string)element.Attribute("Type"),
                  (string)element.Element("Message"),
                  (string)element.Element("StackTrace"),
                  element.Elements("Data").Select(data => new KeyValuePair<string, string>((string)data.Attribute("Key"), data.Value)).ToArray(),
                  element.Elements("Error").Select(Decode).ToArray());

    /// <summary>The full report: type and message, data, stack, then each inner error.</summary>
    public override string ToString()
    {
        if (IsEmpty)
        {
            return "";
        }

        var text = new StringBuilder();
        Append(text, 0);
        return text.ToString();
    }

    private void Append(StringBuilder text, int depth)
    {
        var indent = new string(' ', depth * 4);
        text.Append(indent).Append(Type).Append(": ").AppendLine(Message);
        foreach (var pair in Data)
        {
            text.Append(indent).Append("  Data[").Append(pair.Key).Append("] = ").AppendLine(pair.Value);
        }

        foreach (var line in StackTrace.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            text.Append(indent).AppendLine(line);
        }

        foreach (var error in Inner)
        {
            text.Append(indent).AppendLine("--- Inner error:");
            error.Append(text, depth + 1);
        }
    }
}

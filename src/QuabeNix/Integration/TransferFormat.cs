using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace QuabeNix.Integration;

/// <summary>Text formats of Transfer values.</summary>
public sealed class TransferFormat
{
    TransferFormat() { }

    public static TransferFormat Json { get; } = new TransferFormat();

    /// <summary>Parses JSON text; empty or malformed text gives a TransferNull.</summary>
    public Transfer ParseOrDefault(string text)
    {
        if (text.IsEmpty())
            return new TransferNull();
        try
        {
            using var reader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(text), XmlDictionaryReaderQuotas.Max);
            return Parse(XElement.Load(reader));
        }
        catch (Exception e) when (e is XmlException or FormatException or OverflowException)
        {
            return new TransferNull();
        }
    }

    // The reader gives JSON as XML: each element's "type" attribute names the JSON type, and an
    // object member whose name is no XML name is an <item item="name"> element.
    static Transfer Parse(XElement element) => (string)element.Attribute("type") switch
    {
        "object" => new TransferMap(element.Elements().Select(e => new KeyValuePair<string, Transfer>((string)e.Attribute("item") ?? e.Name.LocalName, Parse(e)))),
        "array" => new TransferList(element.Elements().Select(Parse)),
        "null" => new TransferNull(),
        "boolean" => new TransferValue(bool.Parse(element.Value)),
        "number" => new TransferValue(double.Parse(element.Value, NumberStyles.Float, CultureInfo.InvariantCulture)),
        _ => new TransferValue(element.Value),
    };
}

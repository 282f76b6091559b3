using System;
using System.Globalization;
using System.Text;

namespace QuabeNix.Integration;

/// <summary>A JSON-like value passed across the AppDomain boundary of an <see cref="AppDomainIntegration"/> session.</summary>
[Serializable]
public abstract class Transfer
{
    public string AsJson
    {
        get
        {
            var json = new StringBuilder();
            WriteJson(json);
            return json.ToString();
        }
    }

    /// <summary>The bytes of a binary value; null for any other value.</summary>
    public virtual byte[] BinaryValue => null;

    internal abstract void WriteJson(StringBuilder json);

    internal static void WriteString(StringBuilder json, string text)
    {
        json.Append('"');
        foreach (var c in text)
        {
            switch (c)
            {
                case '"': json.Append("\\\""); break;
                case '\\': json.Append("\\\\"); break;
                default:
                    if (c < ' ')
                        json.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else
                        json.Append(c);
                    break;
            }
        }
        json.Append('"');
    }
}

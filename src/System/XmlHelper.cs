/*
 * Serializes a value to an XML string and reads one back, both with XmlSerializer.
 */
using System.IO;
using System.Xml.Serialization;

namespace System;

/// <summary>
/// XML through XmlSerializer, both ways
/// </summary>
public static class XmlHelper
{
    public static string ToXml<T>(this T helper)
    {
        // The runtime type lets a derived instance serialize its own members; null falls back to
        // T.
        var serializer = new XmlSerializer(helper?.GetType() ?? typeof(T));
        using var writer = new StringWriter();
        serializer.Serialize(writer, helper);
        return writer.ToString();
    }

    public static T DeserializeByXml<T>(string xml)
    {
        using var reader = new StringReader(xml);
        return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
    }
}

/*
 * Name JSON or XML; for DeserializerFormat, ToObject reads Xml with XmlHelper and anything else as
 * JSON.
 */
namespace VelraTro.Json;

public enum SerializerFormat
{
    Json,
    Xml
}

public enum DeserializerFormat
{
    Json,
    Xml
}

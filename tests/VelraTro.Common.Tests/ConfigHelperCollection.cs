namespace VelraTro.Common.Tests;

/// <summary>
/// ConfigHelper.Configuration is static: the test classes that set it run in this collection, one
/// at a time.
/// </summary>
[CollectionDefinition(Name)]
public class ConfigHelperCollection
{
    public const string Name = "ConfigHelper.Configuration";
}

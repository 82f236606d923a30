namespace VelraTro.Model;

/// <summary>
/// Marker interface of a dependency; when TypeExtentions.GetInterface picks it, the first interface the class lists takes its place.
/// </summary>
public interface IDependency
{
}

namespace VelraTro.Model;

/// <summary>
/// Marker interface of a dependency; TypeExtentions.GetInterface never picks it when a class has another.
/// </summary>
public interface IDependency
{
}

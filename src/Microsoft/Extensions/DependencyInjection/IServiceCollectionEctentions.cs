/*
 * Reads configuration and pre-built instances straight from an IServiceCollection, before any
 * service provider exists. Each lookup takes the first descriptor of the exact type that holds an
 * ImplementationInstance. Registrations by type or factory are ignored. GetConfigRoot falls back
 * to ConfigHelper.Configuration, and GetConfigObject binds the resulting root to T.
 */
using System;
using System.Linq;
using VelraTro.Common;
using Microsoft.Extensions.Configuration;

namespace Microsoft.Extensions.DependencyInjection;

public static class IServiceCollectionEctentions
{
    /// <summary>
    /// 获取自定义配置节点
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="services"></param>
    /// <returns></returns>
    public static T? GetConfigObject<T>(this IServiceCollection services)
    {
        IConfigurationRoot? root = services.GetConfigRoot();

        // Binds the whole configuration root, not a named section, onto T.
        return (null == root) ? default : root.Get<T>();
    }

    /// <summary>
    /// 获取配置根节点
    /// </summary>
    /// <param name="services"></param>
    /// <returns></returns>
    public static IConfigurationRoot GetConfigRoot(this IServiceCollection services)
    {
        object? obj = services.FirstOrDefault((ServiceDescriptor x) => (x.ServiceType == typeof(IConfiguration) && x.ImplementationInstance != null))?.ImplementationInstance;
        if (obj == null)
        {
            obj = ConfigHelper.Configuration;
        }

        // Throws InvalidCastException if the registered IConfiguration instance is not an
        // IConfigurationRoot.
        return (IConfigurationRoot)obj;
    }

    /// <summary>
    /// 从自定义提供工厂获取实例
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="services"></param>
    /// <returns></returns>
    public static T? GetService<T>(this IServiceCollection services)
    {
        // The first matching registration wins, whereas a built provider resolves the last one.
        // The result can therefore differ when a type is registered more than once.
        ServiceDescriptor? descriptor = services.FirstOrDefault((ServiceDescriptor x) => (x.ServiceType == typeof(T) && x.ImplementationInstance != null));
        if (descriptor == null)
        {
            return default;
        }

        return (T)descriptor.ImplementationInstance!;
    }

    /// <summary>
    /// 从自定义提供工厂获取必须实例
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="services"></param>
    /// <returns></returns>
    /// <exception cref="InvalidOperationException"></exception>
    public static T GetRequiredService<T>(this IServiceCollection services)
    {
        ServiceDescriptor? descriptor = services.FirstOrDefault((ServiceDescriptor x) => (x.ServiceType == typeof(T) && x.ImplementationInstance != null));
        if (descriptor != null)
        {
            return (T)descriptor.ImplementationInstance!;
        }

        // Reached when no registration of T carries an instance, even if T is registered by type
        // or factory.
        throw new InvalidOperationException("未将对象引用设置到实例");
    }
}

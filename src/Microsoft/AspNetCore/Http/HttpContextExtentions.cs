using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.AspNetCore.Http;

public static class HttpContextExtentions
{
    /// <summary>
    /// A service of the request; default outside a request.
    /// </summary>
    public static T GetService<T>(this HttpContext context)
    {
        return context == null ? default : context.RequestServices.GetService<T>();
    }

    /// <summary>
    /// Lets System.Web.HttpContext.Current read the current request through the
    /// IHttpContextAccessor that the application registered (AddHttpContextAccessor).
    /// </summary>
    public static IApplicationBuilder UseStaticHttpContext(this IApplicationBuilder app)
    {
        System.Web.HttpContext.Configure(app.ApplicationServices.GetRequiredService<IHttpContextAccessor>());
        return app;
    }
}

/*
 * Exposes the current ASP.NET Core request through a static Current property, which stays null
 * until Configure stores an accessor.
 */
using Microsoft.AspNetCore.Http;
using System.Text.Json;

namespace System.Web
{
    public static class HttpContext
    {
        private static IHttpContextAccessor _accessor;

        public static Microsoft.AspNetCore.Http.HttpContext Current => _accessor?.HttpContext;

        internal static void Configure(IHttpContextAccessor accessor)
        {
            _accessor = accessor;
        }
    }
}

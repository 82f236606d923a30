/*
 * Starts a real web app on a loopback port with UseStaticHttpContext. Its handler reads
 * System.Web.HttpContext.Current after an await and writes back the request path, the query value
 * and a singleton resolved through GetService. After the request, Current is null outside a
 * request, and GetService on a null context gives null.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace VelraTro.Common.Tests;

public class HttpContextTests
{
    public record Marker(string Name);

    [Fact]
    public async Task CurrentReadsTheRequest()
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.Services.AddHttpContextAccessor().AddSingleton(new Marker("from-services"));
        await using var app = builder.Build();
        app.UseStaticHttpContext();
        app.Run(async _ =>
        {
            // Yielding lets the rest of the handler resume as a continuation, so Current has to
            // carry across the await.
            await Task.Yield();
            var c = System.Web.HttpContext.Current;
            await c.Response.WriteAsync($"{c.Request.Path}|{c.Request.Query["q"]}|{c.GetService<Marker>()?.Name}");
        });
        // Port 0 lets the system choose a free port; app.Urls holds the bound address once the app
        // has started.
        app.Urls.Add("http://127.0.0.1:0");
        await app.StartAsync();

        using var client = new HttpClient();
        var text = await client.GetStringAsync(app.Urls.First() + "/orders/7?q=abc");

        Assert.Equal("/orders/7|abc|from-services", text);
        Assert.Null(System.Web.HttpContext.Current);
        Assert.Null(HttpContextExtentions.GetService<Marker>(null));
    }
}

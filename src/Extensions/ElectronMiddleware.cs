/*
 * Middleware that prints a line to the console for each request it sees, then passes the request
 * on unchanged. UseElectron adds it to the pipeline at the point where it is called.
 */
namespace Lorvitor.Datastore.Extensions
{
    public class ElectronMiddleware
    {
        private readonly RequestDelegate _next;
        public ElectronMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            System.Console.WriteLine("Invoke Electron");
            await _next(context);
        }
    }

    public static class ElectronMiddlewareExtension
    {
        public static IApplicationBuilder UseElectron(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<ElectronMiddleware>();
        }
    }
}

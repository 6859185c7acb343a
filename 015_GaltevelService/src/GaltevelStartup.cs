using Bootstrap.Components.Configuration.Abstractions;
using Bootstrap.Models.ResponseModels;
using Galtevel.Abstractions.Services;
using Galtevel.RenviRix.Business.Services;
using Galtevel.Infrastructures.Components.App;
using Galtevel.RenviRix.Business;
using Galtevel.RenviRix.Business.Components.PostParser.Extensions;
using Galtevel.Service.Components.Changelog;
using Galtevel.Service.Components.ModelBinding;
using Galtevel.Service.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;

namespace Galtevel.Service;

/// <summary>
/// Builds the web service the desktop app hosts: its services over the data directory, the
/// database, and the HTTP pipeline.
/// </summary>
public sealed class GaltevelStartup
{
    public const string DatabaseFileName = "galtevel.db";

    public static void ConfigureServices(IServiceCollection services, string dataDirectory)
    {
        Directory.CreateDirectory(dataDirectory);
        services.AddSingleton(new AppService(dataDirectory));
        services.AddSingleton(typeof(IBOptionsManager<>), typeof(DataDirectoryOptionsManager<>));
        services.AddSingleton(typeof(IBOptions<>), typeof(DataDirectoryOptionsManager<>));
        services.AddDbContext<GaltevelDbContext>(o =>
            o.UseSqlite($"Data Source={Path.Combine(dataDirectory, DatabaseFileName)}"));
        services.AddScoped<IResourceService, ResourceService>();
        services.AddScoped<IResourceProfileService, ResourceProfileService>();
        services.AddSingleton<ChangelogService>();
        services.AddSingleton<ResourceUsageService>();
        services.AddPostParser();

        services.AddControllers(o =>
            {
                FlagsEnumModelBinderProvider.Register(o.ModelBinderProviders);
                o.Filters.Add(new ErrorResponseFilter());
            })
            .AddApplicationPart(typeof(GaltevelStartup).Assembly)
            .AddApplicationPart(typeof(GaltevelDbContext).Assembly)
            .AddNewtonsoftJson();
    }

    public static void Configure(WebApplication app)
    {
        using (var scope = app.Services.CreateScope())
        {
            scope.ServiceProvider.GetRequiredService<GaltevelDbContext>().Database.Migrate();
        }

        app.UseRouting();
        app.MapControllers();
    }

    /// <summary>
    /// Answers the errors the services raise for a bad request (400) or a missing item (404) with a
    /// BaseResponse carrying that code and the message, instead of a 500.
    /// </summary>
    private sealed class ErrorResponseFilter : IExceptionFilter
    {
        public void OnException(ExceptionContext context)
        {
            var code = context.Exception switch
            {
                KeyNotFoundException or DirectoryNotFoundException or FileNotFoundException => 404,
                ArgumentException or InvalidOperationException => 400,
                _ => 0
            };
            if (code == 0) return;
            context.Result = new ObjectResult(new BaseResponse(code, context.Exception.Message)) { StatusCode = code };
            context.ExceptionHandled = true;
        }
    }

    /// <summary>Options of type T kept as T's name in JSON under the data directory's options folder.</summary>
    private sealed class DataDirectoryOptionsManager<T>(AppService app) : IBOptionsManager<T> where T : class, new()
    {
        private readonly JsonFileOptionsManager<T> _inner =
            new(Path.Combine(app.AppDataDirectory, "options", $"{typeof(T).Name}.json"));

        public T Value => _inner.Value;

        public Task SaveAsync(T options) => _inner.SaveAsync(options);
    }
}

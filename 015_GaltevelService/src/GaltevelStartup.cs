using Bootstrap.Components.Configuration.Abstractions;
using Galtevel.Infrastructures.Components.App;
using Galtevel.RenviRix.Business;
using Galtevel.Service.Components.ModelBinding;
using Microsoft.AspNetCore.Builder;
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

        services.AddControllers(o => FlagsEnumModelBinderProvider.Register(o.ModelBinderProviders))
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

    /// <summary>Options of type T kept as T's name in JSON under the data directory's options folder.</summary>
    private sealed class DataDirectoryOptionsManager<T>(AppService app) : IBOptionsManager<T> where T : class, new()
    {
        private readonly JsonFileOptionsManager<T> _inner =
            new(Path.Combine(app.AppDataDirectory, "options", $"{typeof(T).Name}.json"));

        public T Value => _inner.Value;

        public Task SaveAsync(T options) => _inner.SaveAsync(options);
    }
}

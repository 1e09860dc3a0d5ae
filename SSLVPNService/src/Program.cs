/*
 * Starts the VPN service as an ASP.NET Core web application with file logging. It first creates
 * the local data and log directories, opens a rolling file logger, and registers that same log
 * manager with dependency injection so later components write to the same file. It then configures
 * and builds the app, sets up the middleware pipeline under a version-based path base, maps
 * controllers and runs until the host stops.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using SharedFilesLocation;
using SharedLogging;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using SharedLogging.Targets;
using SSLVPNService.Configuration;

namespace SSLVPNService;

/// <summary>Contains the entry point for the program.</summary>
internal static class Program
{
    /// <summary>Main entry point for the program.</summary>
    /// <param name="args">Command-line arguments.</param>
    private static void Main(string[] args)
    {
        // Created before the logger is opened, since the rolling file target writes into the log
        // directory.
        FilesPermissions.GlobalInstance.CreateDirectoryWithAdminOnlyPermissions(FilesLocation.GetCurrentUserLocalAppDataDirPath());
        FilesPermissions.GlobalInstance.CreateDirectoryWithAdminOnlyPermissions(LoggerConfigurationHelper.GetLogDirectory());

        // Ensures that the global logger instance is ready to be used.
        var logPath = new FileInfo(Path.Combine(LoggerConfigurationHelper.GetLogDirectory(), "VPNService.txt"));
        // Disposed when Main returns, which is after app.Run has finished and the exit message has
        // been logged.
        using var logFactory = new LogManager(new RollingFileTarget(logPath, RollingFileTarget.DefaultRollingLogFileMaxDayRetention));
        var logger = logFactory.GetLogger("VPNService");

        logger.LogDebugDump("Starting SSL VPN service.", "Version", Assembly.GetExecutingAssembly().GetName().Version, "Location", Assembly.GetExecutingAssembly().Location);

        var builder = WebApplication.CreateBuilder(args);

        // Registers the already-created instance, so injected loggers share the rolling file
        // target opened above.
        builder.Services.AddSingleton<INamedLoggerProvider>(logFactory);

        // Configure the HTTP request pipeline.
        builder
            .ConfigureWebApplication()
            .ConfigureTransportLayer();

        builder.Services.ConfigureProgram(builder);

        builder.Services.AddHttpContextAccessor();

        var app = builder.Build();

        // Configure the HTTP request pipeline.
        if (app.Environment.IsDevelopment())
            app.UseDeveloperExceptionPage();
        else
            app.UseExceptionHandler("/Error");

        app.UsePathBase("/v" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3));

        app.UseRouting();
        app.UseAuthentication(); // UseAuthentication must be before UseAuthorization

        app.UseAuthorization();

        app.MapControllers();
        app.ConfigureLifetime();

        app.Run();

        // Runs only after app.Run returns, once the host has shut down.
        logger.LogDebugDump("Exiting SSL VPN service.");
    }
}

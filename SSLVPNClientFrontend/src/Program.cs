using System.Reflection;
using System.Runtime.Loader;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Labs.Notifications;
using Avalonia.ReactiveUI;
using Microsoft.Extensions.DependencyInjection;
using SharedFilesLocation;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using SSLVPNClientFrontend.Services.SessionOwner;
using SSLVPNClientFrontend.Services.SingleInstance;

namespace SSLVPNClientFrontend;

/// <summary>
/// Main class
/// </summary>
internal static class Program {
	private static DirectoryInfo ResolveDynamicAssemblyDirectory(string assemblyName) {
		return new DirectoryInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FilesLocation.ModulesDirectoryName, assemblyName));
	}

	// Initialization code. Don't use any Avalonia, third-party APIs or any
	// SynchronizationContext-reliant code before AppMain is called: things aren't initialized
	// yet and stuff might break.
	[STAThread]
	public static void Main(string[] args) {
		LoadDynamicAssemblyFromDirectory(ResolveDynamicAssemblyDirectory("ModuleApi"));
		LoadDynamicAssemblyFromDirectory(ResolveDynamicAssemblyDirectory("SharedUi"));
	
		MainAfterCustomAssemblyLoading(args);
	}
	
	public static void MainAfterCustomAssemblyLoading(string[] args) {
		using ServiceProvider serviceProvider = Bootstrapper.RegisterServices(args);
		var loggerProvider = serviceProvider.GetRequiredService<INamedLoggerProvider>();
		var log = loggerProvider.GetLogger("Core");
		log.LogDebugDump("Starting GUI.",
			"Version", Assembly.GetExecutingAssembly().GetName().Version,
			"Location", Assembly.GetExecutingAssembly().Location);
		
		try {
			ISessionOwnerHandler? sessionOwnerHandler = serviceProvider.GetService<ISessionOwnerHandler>();
			sessionOwnerHandler?.CheckProcessOwnerIsTheSessionOwner(log);
		} catch (UnauthorizedAccessException ex) {
			log.Log(ELogSeverity.Fatal, ex, "Owner of the process is not the same as the owner of the session.");
			Environment.ExitCode = 1;
			return;
		}
		
		var singleInstanceHandler = serviceProvider.GetRequiredService<ISingleInstanceHandler>();
		try {
			singleInstanceHandler.TryLock();
		} catch (UnauthorizedAccessException ex) {
			log.Log(ELogSeverity.Fatal, ex, "Cannot create lock file, permission denied.");
			Environment.ExitCode = 1;
			return;
		} catch (IOException) {
			log.Log(ELogSeverity.Fatal, "Cannot create lock file, I/O exception.");
			singleInstanceHandler.NotifyExistingInstance();
			Environment.ExitCode = 1;
			return;
		}

		try {
			// Because of how a macOS app bundle works, we overcome some issue associated
			// with this application by changing the working directory on startup.
			// We mostly need to set this because of multi-part upgrade.
			Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
			
			// For other instance to launch a URI:
			singleInstanceHandler.StartListening();
			

			// We replace win32PlatformOptions so that the default one is not created without DI which import a lot of class root-bound for nothing
			BuildAvaloniaApp(serviceProvider)
					  .With(serviceProvider.GetRequiredService<Avalonia.Win32PlatformOptions>())
					  .StartWithClassicDesktopLifetime(args);
		} catch (Exception ex) {
			log.Log(ELogSeverity.Fatal, ex, "Cannot initialize app.");
			Environment.ExitCode = 1;
		}

		log.LogDump(ELogSeverity.Info, "Exiting GUI.");
	}

	private static void LoadDynamicAssemblyFromDirectory(DirectoryInfo directory) {
		DirectoryInfo? versionDirectory = 
			// The assembly is versioned inside of a directory.
			directory.GetDirectories().Select(di => new { DirectoryInfo = di, Version = Version.TryParse(di.Name, out Version? v)? v : null })
			.Where(x => x.Version != null)
			.OrderByDescending(x => x.Version).Select(x => x.DirectoryInfo).FirstOrDefault();

		if (versionDirectory == null) {
			throw new InvalidOperationException("Did not find version sub-directory in directory " + directory.FullName);
		}

		AssemblyLoadContext loadContext = AssemblyLoadContext.GetLoadContext(Assembly.GetExecutingAssembly()) ?? throw new InvalidOperationException("Failed to retrieve the current AssemblyLoadContext");
		foreach (FileInfo fileInfo in versionDirectory.GetFiles("*.dll", SearchOption.AllDirectories)) {
			loadContext.LoadFromAssemblyPath(fileInfo.FullName);
		}
	}

	// Avalonia configuration, don't remove.
	private static AppBuilder BuildAvaloniaApp(IServiceProvider serviceProvider) {
		return AppBuilder.Configure(() => serviceProvider.GetRequiredService<App>())
					  .UsePlatformDetect()
					  .WithInterFont()
					  .LogToTrace()
					  .UseReactiveUI()
					  .WithSystemEvent();
	}
}

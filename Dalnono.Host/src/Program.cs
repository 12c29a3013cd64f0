/*
 * Starts the local ASP.NET Core host and keeps it running until shutdown. It first resolves the
 * runtime paths, which logging, the saved language file, the data protection keys and DuckDB all
 * depend on. It then registers market data, backtest, live trading, cloud and authentication
 * services, builds the app, hooks process-wide exception and lifetime logging, and sets up
 * middleware. DuckDB is initialized before the health, error and diagnostics endpoints and the
 * controllers are mapped and the app runs. Any exception along the way, except
 * HostAbortedException, is passed to WriteStartupFailure and sets exit code 1.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MediatR;
using Dalnono.Infrastructure.Database;
using Dalnono.Infrastructure.MarketData.Binance;
using Dalnono.Infrastructure.MarketData.Parsing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Dalnono.Infrastructure.Backtest;
using Dalnono.Infrastructure.Backtest.CapitalManager;
using Dalnono.Infrastructure.MarketData.Persistence;
using Dalnono.Application.Abstractions;
using Dalnono.Application.Backtest.Abstractions;
using Dalnono.Application.MarketData.Abstractions;
using Dalnono.Backtest.Infrastructure;
using Dalnono.Host.Cloud;
using Dalnono.Host.Auth;
using Dalnono.Host.Backtest;
using Dalnono.Host.Diagnostics;
using Dalnono.Host.Configuration;
using Dalnono.Host.Features;
using Dalnono.Host.LiveTrading;
using Dalnono.LiveTrading;
using Dalnono.LiveTrading.Abstractions;
using Dalnono.LiveTrading.Configuration;
using Dalnono.Infrastructure.RuntimePaths;
using Dalnono.Infrastructure.Abstractions;
using Dalnono.Application.MarketData.Services;
using Dalnono.Application.Backtest.Services;
using Dalnono.Application.Backtest.Commands;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Authorization;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Http.Features;
using Serilog;

internal class Program
{
    /// <summary>
    /// All startup work, from configuration through the end of app.Run, sits inside one try block,
    /// so one catch handles every fatal failure.
    /// </summary>
    private static async Task Main(string[] args)
    {
        try
        {
            var builder = WebApplication.CreateBuilder(args);
            // The paths are built from configuration before the service container exists, because
            // the Serilog file sink and the language file read below need them right away.
            var runtimePaths = new DalnonoRuntimePaths(builder.Configuration);
            runtimePaths.EnsureDirectories();

            builder.Host.UseSerilog((context, config) =>
            {
                // Settings from configuration come first, then a console sink and a daily rolling
                // file sink are added. Serilog puts each day's date in the file name before the
                // extension and keeps the newest 14 files. Each file is capped at 1_073_741_824
                // bytes (1 GiB); once the cap is reached, Serilog by default stops writing to that
                // file until the next day's file starts.
                config.ReadFrom.Configuration(context.Configuration)
                    .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                    .WriteTo.File(
                        path: Path.Combine(runtimePaths.LogDirectory, "dalnono-host-.log"),
                        rollingInterval: RollingInterval.Day,
                        retainedFileCountLimit: 14,
                        fileSizeLimitBytes: 1_073_741_824,
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}");
            });
            // Apply the saved UI language before any bot message builder is
            // constructed, so bot descriptions use it from the first start.
            try
            {
                // The file is expected to hold a JSON object with a string "languageCode". A JSON
                // null or a blank string leaves the default in place. A non-string value makes
                // GetString throw, and the empty catch below swallows that.
                var langPath = Path.Combine(runtimePaths.AppDataRoot, "app_language.json");
                if (File.Exists(langPath))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(langPath));
                    if (doc.RootElement.TryGetProperty("languageCode", out var code))
                    {
                        var value = code.GetString();
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            // This is a static setting, so it applies to the whole process and not
                            // to one service instance.
                            Dalnono.LiveTrading.LiveTradingMessages.LanguageCode = value;
                        }
                    }
                }
            }
            catch
            {
                // Unreadable / malformed file: keep the default language.
            }

            // The instance built above is the one registered, so the paths that logging used at
            // startup are the same paths every injected consumer sees.
            builder.Services.AddSingleton(runtimePaths);
            builder.Services.AddLogging();
            // The keys live under AppDataRoot with a fixed application name, so data protected in
            // one run can still be unprotected after a restart, as long as both stay the same.
            builder.Services.AddDataProtection()
                .SetApplicationName("Dalnono.Host")
                .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(runtimePaths.AppDataRoot, "DataProtectionKeys")));
            // Both DuckDB types take a plain path string in their constructors, which the
            // container cannot supply, so factories read DuckDbPath from the registered runtime
            // paths.
            builder.Services.AddSingleton<DuckDbInitializer>(sp =>
            {
                var logger = sp.GetRequiredService<ILogger<DuckDbInitializer>>();
                var dbPath = sp.GetRequiredService<DalnonoRuntimePaths>().DuckDbPath;
                return new DuckDbInitializer(dbPath, logger);
            });
            builder.Services.AddSingleton<DuckDbConnectionFactory>(sp =>
            {
                var dbPath = sp.GetRequiredService<DalnonoRuntimePaths>().DuckDbPath;
                return new DuckDbConnectionFactory(dbPath);
            });
            builder.Services.AddHttpClient();
            builder.Services.AddHttpClient("Polly");
            builder.Services.AddScoped<Dalnono.Domain.Market.Repositories.ICandleRepository, DuckDbCandleRepository>();
            builder.Services.AddScoped<Dalnono.Domain.Market.Repositories.IDownloadedKlineSegmentRepository, DownloadedKlineSegmentRepository>();
            builder.Services.AddScoped<Dalnono.Domain.Market.Repositories.IDataCoverageRepository, DataCoverageRepository>();
            builder.Services.AddScoped<IBackTestTradeAmountManagerFactory, BackTestTradeAmountManagerFactory>();

            // ── Platform Services ──
            builder.Services.AddSingleton<IClock, SystemClock>();
            // Scoped services get a new instance for each request or created scope. Singletons
            // such as the downloader and zip parser are shared for the life of the process.
            builder.Services.AddScoped<IKlineDownloadPlanner, BinanceKlineDownloadPlanner>();
            builder.Services.AddSingleton<IKlineDownloader, BinanceKlineDownloader>();
            builder.Services.AddSingleton<IKlineZipParser, BinanceKlineZipParser>();
            builder.Services.AddScoped<IHistoricalDataPreparer, HistoricalDataPreparer>();
            builder.Services.AddScoped<IBacktestCoveragePreparationService, BacktestCoveragePreparationService>();
            builder.Services.AddScoped<Dalnono.Domain.Market.Repositories.ICandleRepository, DuckDbCandleRepository>();
            builder.Services.AddScoped<Dalnono.Domain.Market.Repositories.IDownloadedKlineSegmentRepository, DownloadedKlineSegmentRepository>();
            builder.Services.AddScoped<Dalnono.Domain.Market.Repositories.IDataCoverageRepository, DataCoverageRepository>();
            builder.Services.AddScoped<IBacktestEngine, BacktestEngine>();
            builder.Services.AddEndpointsApiExplorer();
            builder.Services.AddSwaggerGen();
            // The queue and the job store are singletons, so the code that enqueues jobs and the
            // hosted BacktestWorker share one instance of each. The job store is given
            // backtest_jobs.json under AppDataRoot.
            builder.Services.AddSingleton<IBacktestQueue, BacktestQueue>();
            builder.Services.AddSingleton<IBacktestJobStore>(sp => new InMemoryBacktestJobStore(sp.GetRequiredService<ILogger<InMemoryBacktestJobStore>>(), Path.Combine(sp.GetRequiredService<DalnonoRuntimePaths>().AppDataRoot, "backtest_jobs.json")));
            builder.Services.AddHostedService<BacktestWorker>();
            // The singleton report is the same instance the /health endpoint below receives, so
            // health reflects whatever state that instance holds.
            builder.Services.AddSingleton<DataIntegrityReport>();
            builder.Services.AddHostedService<DataIntegrityCheckService>();
            // Only handlers found in the assembly that defines EnqueueBacktestCommand are
            // registered by this scan.
            builder.Services.AddMediatR(cfg =>
            {
                cfg.RegisterServicesFromAssembly(typeof(EnqueueBacktestCommand).Assembly);
            });

            // Options are bound from the "LiveTrading:Execution" and "Billing" configuration
            // sections and resolved through the options system when injected.
            builder.Services.Configure<LiveTradingExecutionOptions>(builder.Configuration.GetSection("LiveTrading:Execution"));
            builder.Services.Configure<BillingOptions>(builder.Configuration.GetSection("Billing"));
            builder.Services.AddDalnonoLiveTrading();
            builder.Services.AddSingleton<LiveCandleSnapshotStore>();
            builder.Services.AddSingleton<LiveTradingBotSnapshotStore>();
            builder.Services.AddSingleton<LiveTradingBotManager>();
            builder.Services.AddSingleton<LiveStrategyBotManager>();
            builder.Services.AddHostedService<LiveTradingShutdownService>();
            builder.Services.AddSingleton<LiveTradeJournalStore>();
            // Persisted run history, also exposed through its own interface.
            builder.Services.AddSingleton<RobotRunHistoryStore>();
            // This is a forwarding registration: resolving the interface returns the already
            // registered singleton instead of building a second store, so both names share one
            // state.
            builder.Services.AddSingleton<IRobotRunHistoryStore>(sp => sp.GetRequiredService<RobotRunHistoryStore>());
            builder.Services.AddSingleton<PendingOrderStore>();
            builder.Services.AddSingleton<BotStateStore>();
            builder.Services.AddSingleton<Dalnono.LiveTrading.Execution.SymbolPrecisionCache>();

            builder.Services.AddSingleton<BotDefinitionStore>();
            builder.Services.AddSingleton<ProtectedExchangeCredentialStore>();
            builder.Services.AddSingleton<LiveTradingSafetySettingsStore>();
            builder.Services.AddSingleton<ExchangeCredentialValidationService>();
            builder.Services.AddScoped<LiveBotQuotaValidator>();
            // The credential provider interface is forwarded to the same
            // ProtectedExchangeCredentialStore singleton, so the execution side and the credential
            // store read one set of stored credentials.
            builder.Services.AddSingleton<ILiveExecutionCredentialProvider>(sp => sp.GetRequiredService<ProtectedExchangeCredentialStore>());
            builder.Services.AddHostedService<LiveCandleMonitor>();
            builder.Services.AddControllers()
                .AddJsonOptions(options =>
                {
                    // Incoming property names are matched regardless of case. Outgoing property
                    // names and dictionary keys are written in camelCase, so a property named
                    // RunId is serialized as "runId".
                    options.JsonSerializerOptions.PropertyNameCaseInsensitive = true;
                    options.JsonSerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
                    options.JsonSerializerOptions.DictionaryKeyPolicy = JsonNamingPolicy.CamelCase;
                });
            builder.Services.AddDalnonoCloudClients(builder.Configuration);
            builder.Services.AddScoped<IFeatureAccessService, FeatureAccessService>();

            // The token is read once at startup, so changing the variable later has no effect
            // until restart. An unset variable becomes an empty string.
            var localApiToken = Environment.GetEnvironmentVariable("LOCAL_API_TOKEN") ?? string.Empty;

            // LocalToken is both the default authenticate scheme and the default challenge scheme,
            // so endpoints that need authentication use it without naming it.
            builder.Services.AddAuthentication(options =>
                {
                    options.DefaultAuthenticateScheme = "LocalToken";
                    options.DefaultChallengeScheme = "LocalToken";
                })
                .AddScheme<LocalTokenAuthOptions, LocalTokenAuthHandler>("LocalToken", options =>
                {
                    options.Token = localApiToken;
                });
            // The fallback policy matches the named LocalDesktop policy. It applies to every
            // endpoint that carries no authorization metadata of its own, so controllers and
            // minimal endpoints require an authenticated LocalToken user unless they are marked
            // AllowAnonymous.
            builder.Services.AddAuthorization(options =>
            {
                options.AddPolicy("LocalDesktop", policy =>
                {
                    policy.AddAuthenticationSchemes("LocalToken");
                    policy.RequireAuthenticatedUser();
                });
                options.FallbackPolicy = new AuthorizationPolicyBuilder()
                    .AddAuthenticationSchemes("LocalToken")
                    .RequireAuthenticatedUser()
                    .Build();
            });
            // Local-only CORS: only loopback origins may call the host from a browser.
            builder.Services.AddCors(options =>
            {
                // This is the default policy, which is why app.UseCors() below can be called
                // without a policy name.
                options.AddDefaultPolicy(policy =>
                {
                    policy.WithOrigins(
                              "http://127.0.0.1", "https://127.0.0.1",
                              "http://localhost", "https://localhost")
                          .AllowAnyHeader()
                          .AllowAnyMethod();
                });
            });

            var app = builder.Build();

            // Log any unhandled or unobserved exception anywhere in the process.
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                var exception = args.ExceptionObject as Exception;
                app.Logger.LogCritical(exception,
                    "AppDomain unhandled exception. IsTerminating={IsTerminating} Sender={Sender}",
                    args.IsTerminating, sender?.GetType().FullName ?? "<unknown>");
            };
            // SetObserved marks the faulted task's exception as handled after it is logged.
            TaskScheduler.UnobservedTaskException += (sender, args) =>
            {
                app.Logger.LogCritical(args.Exception,
                    "TaskScheduler unobserved task exception. Sender={Sender}",
                    sender?.GetType().FullName ?? "<unknown>");
                args.SetObserved();
            };

            // The Started callback logs the environment and the runtime paths again. Together with
            // the LogRuntimePaths call just before Run, the paths therefore appear once before
            // startup and once after it completes.
            var appLifetime = app.Services.GetRequiredService<IHostApplicationLifetime>();
            appLifetime.ApplicationStarted.Register(() =>
            {
                var paths = app.Services.GetRequiredService<DalnonoRuntimePaths>();
                app.Logger.LogInformation("Dalnono.Host started. Environment={Environment} ContentRoot={ContentRoot}",
                    app.Environment.EnvironmentName, app.Environment.ContentRootPath);
                LogRuntimePaths(app.Logger, paths, app.Environment);
            });
            appLifetime.ApplicationStopping.Register(() =>
            {
                app.Logger.LogInformation("Dalnono.Host stopping. Reason=ApplicationStopping");
            });
            appLifetime.ApplicationStopped.Register(() =>
            {
                app.Logger.LogInformation("Dalnono.Host stopped.");
            });

            // Outside Development, unhandled request exceptions are re-executed at /error, which
            // returns only a generic 500 problem response. In Development they are left to the
            // framework's default developer error handling.
            if (!app.Environment.IsDevelopment())
            {
                app.UseExceptionHandler("/error");
            }

            // CORS comes before authentication so that browser preflight requests are answered
            // without a token. Authentication has to run before authorization so the fallback
            // policy can see the user.
            app.UseCors();
            app.UseStaticFiles();
            app.UseAuthentication();
            app.UseAuthorization();

            // The initializer runs once, before any endpoint is mapped and before Run. If it
            // throws, the outer catch logs the failure and sets exit code 1, so the host never
            // starts serving.
            using (var scope = app.Services.CreateScope())
            {
                var initializer = scope.ServiceProvider.GetRequiredService<DuckDbInitializer>();
                await initializer.InitializeAsync();
            }

            if (app.Environment.IsDevelopment())
            {
                app.UseSwagger();
                app.UseSwaggerUI();
            }

            // This endpoint is anonymous, so it works without the local token. It always returns
            // 200 OK; a failed integrity check shows up only as status "degraded" together with
            // the report's issues.
            app.MapGet("/health", [AllowAnonymous] (DataIntegrityReport integrityReport) =>
            {
                var report = new
                {
                    status = integrityReport.IsHealthy ? "ok" : "degraded",
                    application = "Dalnono.Host",
                    timestamp = DateTimeOffset.UtcNow,
                    integrity = new
                    {
                        isHealthy = integrityReport.IsHealthy,
                        lastCheckUtc = integrityReport.LastCheckUtc,
                        issues = integrityReport.Issues
                    }
                };

                return Results.Ok(report);
            });

            // Map accepts every HTTP method, because the exception handler re-executes the failed
            // request with its original method.
            app.Map("/error", [AllowAnonymous] () =>
                Results.Problem(statusCode: 500, title: "An unexpected error occurred."));

            // This endpoint has no AllowAnonymous, so the fallback policy requires a token. It
            // creates the log directory if needed, which does nothing when the directory already
            // exists, and returns the path as { dir }.
            app.MapGet("/api/diagnostics/log-directory", (DalnonoRuntimePaths paths) =>
            {
                Directory.CreateDirectory(paths.LogDirectory);
                return Results.Ok(new { dir = paths.LogDirectory });
            });

            app.MapControllers();
            LogRuntimePaths(app.Logger, runtimePaths, app.Environment);
            app.Run();
        }
        catch (Exception ex) when (ex is not HostAbortedException)
        {
            // Covers failures in configuration, service registration, database initialization and
            // Run alike. The process then exits with code 1. HostAbortedException is how a test
            // host (WebApplicationFactory) stops Main after taking the built app, not a failure.
            WriteStartupFailure(ex);
            // Setting ExitCode instead of rethrowing lets Main return normally while the process
            // still exits with code 1.
            Environment.ExitCode = 1;
        }
    }

    /// <summary>
    /// Records a fatal startup exception in a bootstrap log file and on the
    /// standard error stream.
    /// </summary>
    internal static void WriteStartupFailure(Exception exception)
    {
        // This does not use DalnonoRuntimePaths or Serilog, because the failure may have happened
        // before either existed. It falls back to <LocalApplicationData>/Dalnono/logs when
        // DALNONO_LOG_DIR is unset or blank.
        try
        {
            // The environment variable is read directly here, because a DalnonoRuntimePaths
            // instance may not exist yet.
            var logDir = Environment.GetEnvironmentVariable("DALNONO_LOG_DIR");
            if (string.IsNullOrWhiteSpace(logDir))
            {
                logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalnono", "logs");
            }

            Directory.CreateDirectory(logDir);
            // There is one bootstrap file per UTC day, and entries are appended. Each entry starts
            // with an ISO 8601 round-trip timestamp ("O") followed by the full exception text.
            File.AppendAllText(
                Path.Combine(logDir, $"dalnono-host-bootstrap-{DateTime.UtcNow:yyyyMMdd}.log"),
                $"{DateTimeOffset.UtcNow:O} fatal startup exception{Environment.NewLine}{exception}{Environment.NewLine}");
        }
        catch
        {
            // The bootstrap log is best effort.
        }

        // This write sits outside the try block, so the exception still reaches standard error
        // when the bootstrap file cannot be written.
        Console.Error.WriteLine($"Dalnono.Host fatal startup exception:{Environment.NewLine}{exception}");
    }

    /// <summary>
    /// Writes the resolved filesystem layout and the environment overrides to
    /// the log, and flags market data paths that lie under Program Files.
    /// </summary>
    internal static void LogRuntimePaths(
        Microsoft.Extensions.Logging.ILogger logger,
        DalnonoRuntimePaths paths,
        Microsoft.Extensions.Hosting.IHostEnvironment environment)
    {
        logger.LogInformation(
            "Runtime paths: AppContextBaseDirectory={AppContextBaseDirectory} CurrentDirectory={CurrentDirectory} ContentRootPath={ContentRootPath}",
            AppDomain.CurrentDomain.BaseDirectory,
            Environment.CurrentDirectory,
            environment.ContentRootPath);
        logger.LogInformation(
            "Runtime paths: AppDataRoot={AppDataRoot} HostWorkingDirectory={HostWorkingDirectory} LogDirectory={LogDirectory}",
            paths.AppDataRoot,
            paths.HostWorkingDirectory,
            paths.LogDirectory);
        logger.LogInformation(
            "Runtime paths: MarketDataRoot={MarketDataRoot} BinanceDataRoot={BinanceDataRoot} DuckDbPath={DuckDbPath}",
            paths.MarketDataRoot,
            paths.BinanceDataRoot,
            paths.DuckDbPath);
        // The raw override variables are logged next to the resolved paths above; an unset
        // variable is logged as an empty value.
        logger.LogInformation(
            "Environment overrides: DALNONO_APPDATA_DIR={AppDataDir} DALNONO_HOST_WORKING_DIR={HostWorkingDir} DALNONO_LOG_DIR={LogDir} DALNONO_MARKET_DATA_DIR={MarketDataDir}",
            Environment.GetEnvironmentVariable("DALNONO_APPDATA_DIR"),
            Environment.GetEnvironmentVariable("DALNONO_HOST_WORKING_DIR"),
            Environment.GetEnvironmentVariable("DALNONO_LOG_DIR"),
            Environment.GetEnvironmentVariable("DALNONO_MARKET_DATA_DIR"));

        // Market data under Program Files is usually not writable.
        if (IsUnderProgramFiles(paths.MarketDataRoot) ||
            IsUnderProgramFiles(paths.BinanceDataRoot) ||
            IsUnderProgramFiles(paths.DuckDbPath))
        {
            logger.LogError(
                "CRITICAL: Market data paths are located under Program Files. The host will likely fail with access-denied errors. Set {MarketDataDirEnvVar} to a writable directory.",
                "DALNONO_MARKET_DATA_DIR");
        }
    }

    /// <summary>
    /// This returns true when the path, once made absolute, starts with either Program Files
    /// folder, compared without regard to case. Relative paths are resolved against the current
    /// directory.
    /// </summary>
    internal static bool IsUnderProgramFiles(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            // The empty-string guards matter on platforms where these special folders resolve to
            // an empty string; without them, StartsWith("") would return true for every path.
            return (!string.IsNullOrEmpty(programFiles) && full.StartsWith(programFiles, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrEmpty(programFilesX86) && full.StartsWith(programFilesX86, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            // A path that GetFullPath cannot resolve is treated as not being under Program Files,
            // so logging the paths never fails.
            return false;
        }
    }
}

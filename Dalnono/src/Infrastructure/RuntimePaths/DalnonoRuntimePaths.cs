/*
 * Resolves the application's directory and file paths, each from an environment variable first,
 * then a configuration key, then a default under the per-user local application data folder.
 * AppDataRoot is the base that the host, log and market data directories fall back to, and the
 * Binance data folder and the DuckDB file sit inside the market data root. Every property
 * recomputes on each read.
 */
using System;
using System.IO;
using Microsoft.Extensions.Configuration;

namespace Dalnono.Infrastructure.RuntimePaths;

public sealed class DalnonoRuntimePaths
{
    public const string AppDataDirEnvVar = "DALNONO_APPDATA_DIR";
    public const string HostWorkingDirEnvVar = "DALNONO_HOST_WORKING_DIR";
    public const string LogDirEnvVar = "DALNONO_LOG_DIR";
    public const string MarketDataDirEnvVar = "DALNONO_MARKET_DATA_DIR";

    /// <summary>
    /// Optional; when null, only environment variables can override paths.
    /// </summary>
    private readonly IConfiguration? _configuration;

    public DalnonoRuntimePaths(IConfiguration? configuration = null)
    {
        _configuration = configuration;
    }

    public string AppDataRoot
    {
        get
        {
            string? overridePath = GetOverride(AppDataDirEnvVar, "Dalnono:Paths:AppDataRoot");
            if (!string.IsNullOrWhiteSpace(overridePath))
            {
                return Path.GetFullPath(overridePath);
            }

            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Without a local application data folder and no override, there is no default to fall
            // back to, so this fails rather than guessing a location.
            if (string.IsNullOrWhiteSpace(local))
            {
                throw new InvalidOperationException(
                    $"Unable to determine LocalApplicationData folder. Set the {AppDataDirEnvVar} environment variable to override.");
            }

            return Path.GetFullPath(Path.Combine(local, "Dalnono"));
        }
    }

    public string HostWorkingDirectory
    {
        // The AppDataRoot argument is evaluated before the call, so it runs, and can throw, even
        // when this directory's own override is set.
        get { return ResolveSubDir(HostWorkingDirEnvVar, "Dalnono:Paths:HostWorkingDirectory", AppDataRoot, "host"); }
    }

    public string LogDirectory
    {
        get { return ResolveSubDir(LogDirEnvVar, "Dalnono:Paths:LogDirectory", AppDataRoot, "logs"); }
    }

    public string MarketDataRoot
    {
        get { return ResolveSubDir(MarketDataDirEnvVar, "Dalnono:Paths:MarketDataRoot", AppDataRoot, "marketdata"); }
    }

    public string BinanceDataRoot
    {
        get { return Path.Combine(MarketDataRoot, "BinanceData"); }
    }

    public string DuckDbPath
    {
        get { return Path.Combine(MarketDataRoot, "marketdata.duckdb"); }
    }

    /// <summary>
    /// CreateDirectory also creates missing parents and does nothing for existing folders.
    /// BinanceDataRoot is not created here.
    /// </summary>
    public void EnsureDirectories()
    {
        Directory.CreateDirectory(AppDataRoot);
        Directory.CreateDirectory(HostWorkingDirectory);
        Directory.CreateDirectory(LogDirectory);
        Directory.CreateDirectory(MarketDataRoot);
    }

    private string ResolveSubDir(string envVar, string configKey, string baseDir, string subDir)
    {
        string? overridePath = GetOverride(envVar, configKey);
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            // A relative override is resolved against the process's current directory.
            return Path.GetFullPath(overridePath);
        }

        return Path.GetFullPath(Path.Combine(baseDir, subDir));
    }

    private string? GetOverride(string envVar, string configKey)
    {
        string? fromEnv = Environment.GetEnvironmentVariable(envVar);
        if (!string.IsNullOrWhiteSpace(fromEnv))
        {
            return fromEnv;
        }

        // A configuration value is returned as-is, even if blank; callers treat blank as no
        // override.
        return _configuration?[configKey];
    }
}

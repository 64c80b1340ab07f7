/*
 * Reads and writes the app's JSON config (config.json) in the per-user application data folder,
 * beside license.dat. A missing file gives the AppConfig defaults. EnsureTokenAsync fills a blank
 * agent token with a new random one and saves it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using TicketPrinterAgent.Helpers;
using TicketPrinterAgent.Models;

namespace TicketPrinterAgent.Services;

public class ConfigService
{
    private readonly SemaphoreSlim _lock = new(1, 1);

    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public string ConfigFilePath => Path.Combine(AppPaths.AppDataDirectory, "config.json");

    public async Task<AppConfig> LoadAsync()
    {
        await _lock.WaitAsync();
        try
        {
            if (!File.Exists(ConfigFilePath))
            {
                return new AppConfig();
            }

            var json = await File.ReadAllTextAsync(ConfigFilePath);
            return JsonSerializer.Deserialize<AppConfig>(json, _jsonOptions) ?? new AppConfig();
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task SaveAsync(AppConfig config)
    {
        await _lock.WaitAsync();
        try
        {
            Directory.CreateDirectory(AppPaths.AppDataDirectory);
            await File.WriteAllTextAsync(ConfigFilePath, JsonSerializer.Serialize(config, _jsonOptions));
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<AppConfig> EnsureTokenAsync(AppConfig config)
    {
        if (string.IsNullOrWhiteSpace(config.AgentToken))
        {
            config.AgentToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            await SaveAsync(config);
        }

        return config;
    }
}

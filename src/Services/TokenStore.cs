using Core.Desktop.Models;

namespace Core.Desktop.Services;

public sealed class TokenStore
{
    private readonly AppConfig _config;

    public TokenStore(AppConfig config)
    {
        _config = config;
    }

    /// <summary>
    /// Null when there is no token file or it cannot be read.
    /// </summary>
    public async Task<TokenData?> LoadAsync()
    {
        try
        {
            return File.Exists(_config.TokenFilePath)
                ? await JsonStore.ReadAsync<TokenData>(_config.TokenFilePath)
                : null;
        }
        catch
        {
            return null;
        }
    }

    public Task SaveAsync(TokenData data) => JsonStore.WriteAsync(_config.TokenFilePath, data);

    public Task ClearAsync()
    {
        if (File.Exists(_config.TokenFilePath))
        {
            File.Delete(_config.TokenFilePath);
        }

        return Task.CompletedTask;
    }
}

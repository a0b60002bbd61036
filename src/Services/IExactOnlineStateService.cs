using System.Text.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Stores;
using Nop.Core.Events;
using Nop.Services.Logging;
using Task = System.Threading.Tasks.Task;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

/// <summary>
/// Bewaart de plugin-toestand buiten de instellingen: de OAuth-tokens en eenvoudige toestandswaarden per winkel.
/// </summary>
public interface IExactOnlineStateService
{
    /// <summary>Haalt een toestandswaarde op en valt optioneel terug op de gedeelde waarde. <paramref name="storeId"/> 0 = alle winkels.</summary>
    Task<string> GetValueAsync(string name, int storeId = 0, bool loadSharedValueIfNotFound = false);

    /// <summary>Haalt een toestandswaarde op als <typeparamref name="T"/>; <paramref name="defaultValue"/> als deze niet bestaat.</summary>
    Task<T> GetValueAsync<T>(string name, int storeId = 0, T defaultValue = default,
        bool loadSharedValueIfNotFound = false);

    /// <summary>Controleert of de sleutel aanwezig is voor deze winkel.</summary>
    Task<bool> ExistsAsync(string name, int storeId);

    /// <summary>Schrijft een toestandswaarde voor deze winkel (<paramref name="storeId" /> 0 = alle winkels).</summary>
    Task SetValueAsync<T>(string name, T value, int storeId = 0);

    /// <summary>Verwijdert deze toestandswaarde voor deze winkel (<paramref name="storeId" /> 0 = alle winkels).</summary>
    Task DeleteAsync(string name, int storeId);

    /// <summary>Bepaalt de winkel waaronder de OAuth-tokens bewaard worden.</summary>
    Task<int> GetTokenStoreIdAsync(int storeId);

    /// <summary>Haalt de opgeslagen tokens/vervaldatum op voor deze winkel.</summary>
    Task<(string RefreshToken, string AccessToken, DateTime? ExpiresOnUtc)> GetTokensAsync(int storeId);

    /// <summary>Slaat de OAuth-tokens voor deze winkel op.</summary>
    Task SaveTokensAsync(int tokenStoreId, string refreshToken, string accessToken, DateTime? expiresOnUtc);

    /// <summary>Verwijdert de OAuth-tokens.</summary>
    Task DeleteTokensAsync(int storeId);
}

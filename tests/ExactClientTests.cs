/*
 * Calls ExactHttpClient directly against the Exact Online replacement to check the token exchange
 * and refresh, list paging, not-found errors, and the per-minute and daily rate limits. Each test
 * starts its own replacement, takes an authorization code from it, exchanges the code for tokens
 * and builds an ExactConnection around the refresh token. Limits such as page size and call counts
 * are passed to StartAsync as configuration, so each test sets up the condition it checks.
 */
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using MelveVo.Plugin.Misc.ExactOnline.Services;
using Xunit;

namespace MelveVo.Plugin.Misc.ExactOnline.Tests;

/// <summary>The HTTP client against the Exact Online replacement: tokens, paging, errors and the rate limits.</summary>
public class ExactClientTests
{
    /// <summary>
    /// The token callbacks do nothing: saving is ignored, and reloading returns the refresh token
    /// given here. A rotated token therefore lives only in the connection object.
    /// </summary>
    private static ExactConnection Connection(ExactReplacement exact, string refreshToken, int division = ExactReplacement.Division) => new()
    {
        ClientId = ExactReplacement.ClientId, ClientSecret = ExactReplacement.ClientSecret, RefreshToken = refreshToken, Division = division,
        SaveTokensAsync = (_, _, _) => Task.CompletedTask, ReloadTokensAsync = () => Task.FromResult<(string, string, DateTime?)>((refreshToken, null, null))
    };

    [Fact]
    public async Task Code_exchange_and_refresh_rotate_the_refresh_token_and_an_unknown_one_is_refused()
    {
        await using var exact = await ExactReplacement.StartAsync();
        using var services = exact.CreateServices();
        var client = services.Get<ExactHttpClient>();

        var (token, error) = await client.ExchangeCodeAsync(ExactRegion.Netherlands, ExactReplacement.ClientId, ExactReplacement.ClientSecret,
            await exact.AuthorizeAsync("http://127.0.0.1/cb"), "http://127.0.0.1/cb");
        Assert.Null(error);

        var connection = Connection(exact, token.RefreshToken);
        var (access, refreshError) = await client.GetAccessTokenAsync(connection);
        Assert.Null(refreshError);
        // The refresh returns a new access token and writes a rotated refresh token into the
        // connection.
        Assert.NotEqual(token.AccessToken, access);
        Assert.NotEqual(token.RefreshToken, connection.RefreshToken);

        // Appending a character gives a refresh token the server never issued, and the error asks
        // for a reconnect.
        var (_, refused) = await client.GetAccessTokenAsync(Connection(exact, token.RefreshToken + "0"));
        Assert.Contains("must be reconnected", refused);

        var (_, badSecret) = await client.ExchangeCodeAsync(ExactRegion.Netherlands, ExactReplacement.ClientId, "wrong",
            await exact.AuthorizeAsync("http://127.0.0.1/cb"), "http://127.0.0.1/cb");
        // A wrong secret yields an error that mentions the client, checked without regard to case.
        Assert.Contains("client", badSecret, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task Lists_follow_the_next_pages_and_an_unknown_key_is_not_found_with_Exacts_message()
    {
        // With a page size of 5, the 13 VAT codes arrive in pages of 5, 5 and 3. IsComplete shows
        // that the client followed each next page.
        await using var exact = await ExactReplacement.StartAsync(new() { ["Exact:PageSize"] = "5" });
        using var services = exact.CreateServices();
        var client = services.Get<ExactHttpClient>();
        var (token, _) = await client.ExchangeCodeAsync(ExactRegion.Netherlands, ExactReplacement.ClientId, ExactReplacement.ClientSecret,
            await exact.AuthorizeAsync("http://127.0.0.1/cb"), "http://127.0.0.1/cb");
        var connection = Connection(exact, token.RefreshToken);

        var vatCodes = await client.GetVatCodesAsync(connection);
        Assert.True(vatCodes.IsComplete);
        Assert.Equal(13, vatCodes.Data.Count);
        // The percentage is expected as a fraction, 0.19, not as 19.
        Assert.Contains(vatCodes.Data, code => code.OssCountry == "DE" && code.Percentage == 0.19m);

        // A random GUID matches no invoice; the result is flagged not found and keeps the server's
        // message.
        var missing = await client.GetSalesInvoiceAsync(connection, Guid.NewGuid().ToString());
        Assert.True(missing.IsNotFound);
        Assert.Contains("was not found", missing.Error);
    }

    [Fact]
    public async Task A_minute_limit_is_waited_out_and_a_daily_limit_blocks_the_division()
    {
        // The server allows one call per two-second minute, so the second call hits the limit. The
        // client is expected to wait and then succeed.
        await using var exact = await ExactReplacement.StartAsync(new() { ["Exact:MinutelyLimit"] = "1", ["Exact:MinuteSeconds"] = "2" });
        using var services = exact.CreateServices();
        var client = services.Get<ExactHttpClient>();
        var (token, _) = await client.ExchangeCodeAsync(ExactRegion.Netherlands, ExactReplacement.ClientId, ExactReplacement.ClientSecret,
            await exact.AuthorizeAsync("http://127.0.0.1/cb"), "http://127.0.0.1/cb");

        Assert.True((await client.GetPaymentConditionsAsync(Connection(exact, token.RefreshToken))).IsSuccess);
        var waited = await client.GetLayoutsAsync(Connection(exact, token.RefreshToken));
        // The error is passed as the assertion message, so a failure shows its cause.
        Assert.True(waited.IsSuccess, waited.Error);

        // A separate replacement with a daily limit of 1 keeps the minute test's calls out of this
        // count.
        await using var daily = await ExactReplacement.StartAsync(new() { ["Exact:DailyLimit"] = "1" });
        using var dailyServices = daily.CreateServices();
        var dailyClient = dailyServices.Get<ExactHttpClient>();
        var (dailyToken, _) = await dailyClient.ExchangeCodeAsync(ExactRegion.Netherlands, ExactReplacement.ClientId, ExactReplacement.ClientSecret,
            await daily.AuthorizeAsync("http://127.0.0.1/cb"), "http://127.0.0.1/cb");
        // Division 234567 is used both for these calls and for the reset lookup below.
        var connection = Connection(daily, dailyToken.RefreshToken, 234567);
        await dailyClient.GetLayoutsAsync(connection);
        // The first call used the single allowed call, so this one is refused with
        // DailyLimitReached. The client then holds a reset time for that division.
        var refused = await dailyClient.GetLayoutsAsync(connection);
        Assert.True(refused.DailyLimitReached);
        Assert.NotNull(await dailyClient.GetDailyLimitResetAsync(234567));
    }
}

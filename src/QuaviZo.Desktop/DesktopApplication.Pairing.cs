using System.Net.Http.Json;
using QuaviZo.Core;

namespace QuaviZo.Desktop;

internal sealed partial class DesktopApplication
{
    /// <summary>Pairs the device with a code from the booking service; null on success, else the error text.</summary>
    private async Task<string?> PairAsync(string code)
    {
        code = DevicePairing.NormalizeCode(code);
        if (code.Length == 0) return UiText.Get("EnterCode");
        try
        {
            using HttpClient client = CreateClient();
            using HttpResponseMessage response = await client.PostAsJsonAsync("device/pair", new PairingRequest(code, Environment.MachineName), DeviceStateJson.Options, stopping.Token);
            if ((int)response.StatusCode is >= 400 and < 500) return UiText.Get("InvalidCode");
            response.EnsureSuccessStatusCode();
            PairingResponse paired = await response.Content.ReadFromJsonAsync<PairingResponse>(DeviceStateJson.Options, stopping.Token)
                ?? throw new InvalidDataException("Empty pairing response.");
            identity.SaveToken(paired.Token);
            // The token itself is never logged.
            log.Write("device-paired", new { paired.DeviceId, paired.VenueName, paired.ResourceName });
            RequestPoll();
            return null;
        }
        // A request that got no answer at all is offline; an answer that failed is reported.
        catch (Exception error) when (error is TaskCanceledException or HttpRequestException { StatusCode: null })
        {
            return UiText.Get("PairingOffline");
        }
        catch (Exception error)
        {
            ReportFailure("pairing-failed", error);
            return UiText.Get("PairingFailed");
        }
    }
}

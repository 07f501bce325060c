/*
 * Talks to a build server over HTTP. Each method serialises a small request to JSON, POSTs it to a
 * path whose server ServerUrl takes from configuration, and parses the JSON reply.
 * GetEnabledBuilds fetches the build numbers enabled for a serial, and GetBuildActivationKey asks
 * for the command value that enables or disables one build. Neither throws to its caller: a
 * non-success status, an unreadable reply, a rejection or an exception is logged as a warning and
 * becomes null or 0. Each call creates its own HttpClient and disposes it in finally, so nothing
 * is shared between calls.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Valvario.Common;

namespace CyreZa.Core;

public static class EmNet
{
    /// <summary>
    /// Only the path and query of these addresses are used once the BuildServerUrl setting names a
    /// different server.
    /// </summary>
    const string GET_ENABLED_BUILDS_URL = "https://builds.example/api/v1/enabled-builds";
    const string ENABLE_BUILD_URL = "https://builds.example/api/v1/enable-build";

    /// <summary>
    /// The request's URL on the build server named by the "Comms/BuildServerUrl" setting; its
    /// default is the server of the URL itself.
    /// </summary>
    private static Uri ServerUrl(string url)
    {
        var defaultUri = new Uri(url);
        var server = AppConfig.Read("Comms", "BuildServerUrl", defaultUri.GetLeftPart(UriPartial.Authority));
        return new Uri(new Uri(server), defaultUri.PathAndQuery);
    }

    /// <summary>
    /// The JsonPropertyName attributes set the wire names, and numeric fields travel as decimal
    /// strings; for example, serial 1234 is sent as "1234".
    /// </summary>
    private class EnabledBuildsRequest
    {
        [JsonPropertyName("serial")] public string Serial { get; set; }
        [JsonPropertyName("device_type")] public string DeviceType { get; set; }
    }

    /// <summary>
    /// A reply without a "builds" member leaves Builds null, which GetEnabledBuilds treats as a
    /// rejection; under default serializer options names match case-sensitively.
    /// </summary>
    private class EnabledBuildsResponse
    {
        [JsonPropertyName("builds")] public List<uint> Builds { get; set; }
    }

    private class EnableBuildRequest
    {
        [JsonPropertyName("registration_key")] public string RegistrationKey { get; set; }
        [JsonPropertyName("serial")] public string Serial { get; set; }
        [JsonPropertyName("build")] public string Build { get; set; }
        [JsonPropertyName("enable")] public string Enable { get; set; }
        [JsonPropertyName("device_type")] public string DeviceType { get; set; }
    }

    private class EnableBuildResponse
    {
        [JsonPropertyName("command")] public uint Command { get; set; }
    }

    /// <summary>
    /// Returns the enabled build numbers for the serial, or null on any failure, so callers test
    /// for null rather than catch.
    /// </summary>
    public static async Task<List<uint>> GetEnabledBuilds(uint serial)
    {
        var request = new EnabledBuildsRequest
        {
            Serial = serial.ToString(),
            DeviceType = "TCM"
        };

        var client = new HttpClient();

        try
        {
            // If the server takes longer than five seconds, PostAsync throws, and the catch below
            // turns that into a logged null.
            client.Timeout = TimeSpan.FromSeconds(5);
            using var content = new StringContent(
                content: JsonSerializer.Serialize(request),
                encoding: Encoding.UTF8,
                mediaType: "application/json");

            using var response = await client.PostAsync(
                requestUri: ServerUrl(GET_ENABLED_BUILDS_URL),
                content: content);

            // The body is read before the status check so that the failure log can quote the
            // server's own error text.
            var responseBody = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                var message = $"Build list request failed " +
                              $"({(int)response.StatusCode} {response.StatusCode}): {responseBody}";
                Factory.Logger.Log("EmNet: " + message, LogLevel.Warning);
                return null;
            }

            // Malformed JSON throws and lands in the catch; a literal null body deserialises to
            // null and is caught by the check below.
            var responseObject = JsonSerializer.Deserialize<EnabledBuildsResponse>(responseBody);

            if (responseObject?.Builds == null)
            {
                var responseError = "Build list request was rejected by the server.";
                Factory.Logger.Log("EmNet: " + responseError, LogLevel.Warning);
                return null;
            }

            Factory.Logger.Log($"EmNet: Build List for serial {serial} recevied", LogLevel.Informative);
            return responseObject.Builds;
        }
        catch (Exception ex)
        {
            var message = "Build activation request failed: " + ex.Message;
            Factory.Logger.Log("EmNet: " + message, LogLevel.Warning);
            return null;
        }
        finally
        {
            client.Dispose();
        }
    }

    /// <summary>
    /// Returns the server's Command value, or 0 when the request fails or is rejected;
    /// registrationKey defaults to the text n/a.
    /// </summary>
    public static async Task<uint> GetBuildActivationKey(string deviceType, uint serial, uint build, bool enable,
        string registrationKey = "n/a")
    {
        // Enable is sent as the text 1 or 0, and serial and build are sent as decimal strings.
        var request = new EnableBuildRequest
        {
            RegistrationKey = registrationKey,
            Serial = serial.ToString(),
            Build = build.ToString(),
            Enable = enable ? "1" : "0",
            DeviceType = deviceType
        };
        // No Timeout is set on this client, so HttpClient's default of 100 seconds applies.
        var client = new HttpClient();

        try
        {
            using var content = new StringContent(
                content: JsonSerializer.Serialize(request),
                encoding: Encoding.UTF8,
                mediaType: "application/json");

            using var response = await client.PostAsync(
                requestUri: ServerUrl(ENABLE_BUILD_URL),
                content: content);

            var responseBody = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                var message = "Build activation request failed " +
                              $"({(int)response.StatusCode} {response.StatusCode}): {responseBody}";
                Factory.Logger.Log("EmNet: " + message, LogLevel.Warning);
                return 0;
            }

            var responseObject = JsonSerializer.Deserialize<EnableBuildResponse>(responseBody);

            // A zero Command counts as a rejection only when enabling. For a disable request, a
            // reply of {"command":0} passes and 0 is returned, which is the same value the failure
            // paths return.
            if (responseObject == null || (enable && responseObject.Command == 0))
            {
                var responseError = "Build activation request was rejected by the server.";
                Factory.Logger.Log("EmNet: " + responseError, LogLevel.Warning);
                return 0;
            }

            Factory.Logger.Log("EmNet: Activation key received", LogLevel.Informative);
            return responseObject.Command;
        }
        catch (Exception ex)
        {
            var message = "Build activation request failed: " + ex.Message;
            Factory.Logger.Log("EmNet: " + message, LogLevel.Warning);
            return 0;
        }
        finally
        {
            client.Dispose();
        }
    }
}

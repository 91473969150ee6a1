/*
 * Wraps the SmartThings REST API for an OAuth app: it builds the authorization URL, exchanges or
 * refreshes tokens, lists locations and devices, reads one device's components and live status,
 * and sends device commands. Token calls go through SendTokenRequestAsync with Basic client
 * credentials and yield a normalized token snapshot. Every other API call builds a Bearer request
 * from that snapshot with CreateBearerRequest, checks the status with EnsureSuccessAsync, then
 * walks the JSON with JsonDocument. The only shared state is the HttpClient, whose base address
 * lets all request paths stay relative. A token must come from ExchangeAuthorizationCodeAsync or
 * RefreshTokenAsync before any data call; parsing skips entries without an id and turns absent or
 * odd-typed fields into empty strings instead of failing.
 */
namespace ElbeDex;

using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

public sealed class SmartThingsCloudClient
{
    /// <summary>
    /// Applied only when the supplied HttpClient has no base address of its own;
    /// BuildAuthorizationUrl writes its authorize address out in full and does not read this
    /// constant.
    /// </summary>
    private const string ApiBaseUrl = "https://api.smartthings.com/";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching; the command payload's
    /// anonymous members are already lower case, and the token response maps its snake_case names
    /// through explicit JsonPropertyName attributes.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Shared by every request this instance sends; the class has no Dispose, so the client's
    /// lifetime stays with whoever created or passed it.
    /// </summary>
    private readonly HttpClient _httpClient;

    public SmartThingsCloudClient(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? new HttpClient();
        // A caller's base address is kept as is; otherwise the API root is set so relative paths
        // such as "v1/locations" and "oauth/token" resolve against it.
        if (_httpClient.BaseAddress is null)
        {
            _httpClient.BaseAddress = new Uri(ApiBaseUrl);
        }
    }

    /// <summary>
    /// Static because it sends nothing: it validates the normalized app settings and returns the
    /// authorize address with response_type=code, escaping each value so spaces or ampersands in
    /// the scope or state cannot break the query.
    /// </summary>
    public static string BuildAuthorizationUrl(SmartThingsOAuthAppSnapshot app, string state)
    {
        app = IotIntegrationDefaults.NormalizeApp(app);
        if (string.IsNullOrWhiteSpace(app.ClientId))
        {
            throw new InvalidOperationException("SmartThings OAuth client ID is not configured.");
        }

        if (string.IsNullOrWhiteSpace(app.RedirectUri))
        {
            throw new InvalidOperationException("SmartThings OAuth redirect URI is not configured.");
        }

        // The scope is taken from IotIntegrationDefaults.NormalizeScope rather than used raw, so
        // the URL and the stored app settings agree on its form.
        var scope = IotIntegrationDefaults.NormalizeScope(app.Scope);
        return
            "https://api.smartthings.com/oauth/authorize" +
            "?client_id=" + Uri.EscapeDataString(app.ClientId) +
            "&response_type=code" +
            "&redirect_uri=" + Uri.EscapeDataString(app.RedirectUri) +
            "&scope=" + Uri.EscapeDataString(scope) +
            "&state=" + Uri.EscapeDataString(state ?? string.Empty);
    }

    /// <summary>
    /// Turns the one-time code from the OAuth redirect into tokens; the redirect_uri sent here has
    /// to match the one in the authorize URL, and the client ID and secret are checked later in
    /// SendTokenRequestAsync.
    /// </summary>
    public async Task<SmartThingsOAuthTokenSnapshot> ExchangeAuthorizationCodeAsync(
        SmartThingsOAuthAppSnapshot app,
        string code,
        CancellationToken cancellationToken = default)
    {
        app = IotIntegrationDefaults.NormalizeApp(app);
        if (string.IsNullOrWhiteSpace(code))
        {
            throw new InvalidOperationException("SmartThings authorization code is empty.");
        }

        var form = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code.Trim(),
            ["redirect_uri"] = app.RedirectUri,
            ["client_id"] = app.ClientId
        };

        return await SendTokenRequestAsync(app, form, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the refresh_token grant; if the reply carries no new refresh token,
    /// SendTokenRequestAsync falls back to the one sent in this form, so the returned snapshot can
    /// still be refreshed again.
    /// </summary>
    public async Task<SmartThingsOAuthTokenSnapshot> RefreshTokenAsync(
        SmartThingsOAuthAppSnapshot app,
        SmartThingsOAuthTokenSnapshot token,
        CancellationToken cancellationToken = default)
    {
        app = IotIntegrationDefaults.NormalizeApp(app);
        token = IotIntegrationDefaults.NormalizeToken(token);
        if (string.IsNullOrWhiteSpace(token.RefreshToken))
        {
            throw new InvalidOperationException("SmartThings refresh token is empty.");
        }

        var form = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = token.RefreshToken,
            ["client_id"] = app.ClientId
        };

        return await SendTokenRequestAsync(app, form, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns locations sorted by name for display; a missing or non-array "items" gives an empty
    /// list, and entries without a locationId are dropped.
    /// </summary>
    public async Task<IReadOnlyList<SmartThingsLocationSnapshot>> ListLocationsAsync(
        SmartThingsOAuthTokenSnapshot token,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateBearerRequest(HttpMethod.Get, "v1/locations", token);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "SmartThings locations request failed.").ConfigureAwait(false);

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (!document.RootElement.TryGetProperty("items", out var items) ||
            items.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<SmartThingsLocationSnapshot>();
        }

        var locations = new List<SmartThingsLocationSnapshot>();
        foreach (var item in items.EnumerateArray())
        {
            var id = ReadString(item, "locationId");
            if (string.IsNullOrWhiteSpace(id))
            {
                continue;
            }

            locations.Add(new SmartThingsLocationSnapshot(
                id,
                ReadString(item, "name"),
                ReadString(item, "countryCode"),
                ReadString(item, "regionRadius")));
        }

        // Sorting uses the current culture, so the order of names with accents or mixed case can
        // differ between machines.
        return locations.OrderBy(location => location.Name, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>
    /// Lists devices, optionally for one location, and turns each into a normalized snapshot with
    /// merged capabilities, a primary category, a classified kind, a health state and a short
    /// summary line.
    /// </summary>
    public async Task<IReadOnlyList<SmartThingsDeviceSnapshot>> ListDevicesAsync(
        SmartThingsOAuthTokenSnapshot token,
        string? locationId,
        CancellationToken cancellationToken = default)
    {
        // A null or blank locationId asks for devices in every location; includeHealth=true is
        // what puts the healthState object in the reply that ReadHealthState reads.
        var uri = string.IsNullOrWhiteSpace(locationId)
            ? "v1/devices?includeHealth=true"
            : "v1/devices?locationId=" + Uri.EscapeDataString(locationId.Trim()) + "&includeHealth=true";

        using var request = CreateBearerRequest(HttpMethod.Get, uri, token);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "SmartThings devices request failed.").ConfigureAwait(false);

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (!document.RootElement.TryGetProperty("items", out var items) ||
            items.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<SmartThingsDeviceSnapshot>();
        }

        var devices = new List<SmartThingsDeviceSnapshot>();
        foreach (var item in items.EnumerateArray())
        {
            var id = ReadString(item, "deviceId");
            if (string.IsNullOrWhiteSpace(id))
            {
                continue;
            }

            // One capability list feeds both the classifier and BuildStatusSummary, so the kind
            // and the summary come from the same merged, deduplicated ids.
            var capabilities = ReadCapabilities(item);
            var category = ReadPrimaryCategory(item);
            var kind = SmartThingsDeviceClassifier.Classify(category, capabilities);
            devices.Add(IotIntegrationDefaults.NormalizeDevice(new SmartThingsDeviceSnapshot(
                id,
                ReadString(item, "name"),
                ReadString(item, "label"),
                ReadString(item, "manufacturerName"),
                ReadString(item, "type"),
                category,
                ReadString(item, "locationId"),
                ReadString(item, "roomId"),
                ReadString(item, "roomName"),
                capabilities,
                kind,
                ReadHealthState(item),
                BuildStatusSummary(item, capabilities))));
        }

        // Sorted by kind display name, then by label, falling back to name when the label is
        // blank; two lights labelled "Lamp" and unlabelled "Bulb" come out as "Bulb", "Lamp".
        return devices
            .OrderBy(device => IotDeviceKinds.ToDisplayName(device.Kind), StringComparer.CurrentCulture)
            .ThenBy(device => string.IsNullOrWhiteSpace(device.Label) ? device.Name : device.Label, StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>
    /// Unlike ListDevicesAsync, keeps each component separate with its own capabilities and label,
    /// and stamps the result with the UTC fetch time in round-trip "O" format.
    /// </summary>
    public async Task<SmartThingsDeviceDescriptionSnapshot> GetDeviceDescriptionAsync(
        SmartThingsOAuthTokenSnapshot token,
        string deviceId,
        CancellationToken cancellationToken = default)
    {
        // A null or blank id fails before any request is sent, and the trimmed id is what the
        // result carries.
        var normalizedDeviceId = (deviceId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedDeviceId))
        {
            throw new InvalidOperationException("SmartThings device ID is empty.");
        }

        using var request = CreateBearerRequest(
            HttpMethod.Get,
            "v1/devices/" + Uri.EscapeDataString(normalizedDeviceId),
            token);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "SmartThings device description request failed.").ConfigureAwait(false);

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        var components = new List<SmartThingsDeviceComponentSnapshot>();

        if (document.RootElement.TryGetProperty("components", out var componentsRaw) &&
            componentsRaw.ValueKind == JsonValueKind.Array)
        {
            foreach (var component in componentsRaw.EnumerateArray())
            {
                // Non-object entries and components without an id are skipped rather than failing
                // the whole description.
                if (component.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var id = ReadString(component, "id");
                if (string.IsNullOrWhiteSpace(id))
                {
                    continue;
                }

                var capabilities = new List<string>();
                if (component.TryGetProperty("capabilities", out var capabilitiesRaw) &&
                    capabilitiesRaw.ValueKind == JsonValueKind.Array)
                {
                    foreach (var capability in capabilitiesRaw.EnumerateArray())
                    {
                        var capabilityId = ReadString(capability, "id");
                        // Duplicates are found case-insensitively and the first spelling wins:
                        // "switch" then "Switch" keeps only "switch".
                        if (!string.IsNullOrWhiteSpace(capabilityId) &&
                            !capabilities.Contains(capabilityId, StringComparer.OrdinalIgnoreCase))
                        {
                            capabilities.Add(capabilityId);
                        }
                    }
                }

                components.Add(new SmartThingsDeviceComponentSnapshot(
                    id,
                    capabilities,
                    ReadString(component, "label")));
            }
        }

        return new SmartThingsDeviceDescriptionSnapshot(
            normalizedDeviceId,
            components,
            DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Sends one batch of commands to a device and fails when the HTTP call fails or when the reply
    /// reports a command as not accepted.
    /// </summary>
    public async Task ExecuteDeviceCommandsAsync(
        SmartThingsOAuthTokenSnapshot token,
        string deviceId,
        IReadOnlyList<SmartThingsDeviceCommandSnapshot> commands,
        CancellationToken cancellationToken = default)
    {
        var normalizedDeviceId = (deviceId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedDeviceId))
        {
            throw new InvalidOperationException("SmartThings device ID is empty.");
        }

        // Commands that are null or lack a capability or command name are dropped; a blank
        // component defaults to "main", the other fields are trimmed, and null arguments become an
        // empty list.
        var commandItems = (commands ?? Array.Empty<SmartThingsDeviceCommandSnapshot>())
            .Where(command => command != null &&
                              !string.IsNullOrWhiteSpace(command.Capability) &&
                              !string.IsNullOrWhiteSpace(command.Command))
            .Select(command => new
            {
                component = string.IsNullOrWhiteSpace(command.Component) ? "main" : command.Component.Trim(),
                capability = command.Capability.Trim(),
                command = command.Command.Trim(),
                arguments = command.Arguments ?? new List<object>()
            })
            .Cast<object>()
            .ToList();

        // Reached when the input was null, empty or entirely filtered out; no request is sent.
        if (commandItems.Count == 0)
        {
            throw new InvalidOperationException("SmartThings command list is empty.");
        }

        using var request = CreateBearerRequest(
            HttpMethod.Post,
            "v1/devices/" + Uri.EscapeDataString(normalizedDeviceId) + "/commands",
            token);
        // The body has the form
        // {"commands":[{"component":"main","capability":...,"command":...,"arguments":[...]}]}.
        request.Content = JsonContent.Create(new { commands = commandItems }, options: SerializerOptions);

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "SmartThings device command request failed.").ConfigureAwait(false);

        // A successful HTTP response may still report a rejected command in its
        // results array. Treat that as an error so the caller surfaces it.
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // The first status other than ACCEPTED or COMPLETED, or the marker "EMPTY" for an empty
        // results array, becomes part of the exception message.
        var rejectedStatus = TryFindRejectedCommandStatus(responseBody);
        if (rejectedStatus != null)
        {
            throw new InvalidOperationException(
                "SmartThings rejected the device command (status=" + rejectedStatus + ").");
        }
    }

    /// <summary>
    /// Returns null when there is nothing to report: a blank body, a root that is not an object, no
    /// "results" array, or JSON that fails to parse. An empty array returns "EMPTY"; otherwise the
    /// first non-blank status other than ACCEPTED or COMPLETED is returned, compared
    /// case-insensitively. Results [{"status":"ACCEPTED"},{"status":"FAILED"}] give "FAILED";
    /// results with a missing, non-string or blank status are passed over.
    /// </summary>
    private static string? TryFindRejectedCommandStatus(string? responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(responseBody);
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("results", out var results) ||
                results.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            if (results.GetArrayLength() == 0)
            {
                return "EMPTY";
            }

            foreach (var result in results.EnumerateArray())
            {
                if (result.ValueKind == JsonValueKind.Object &&
                    result.TryGetProperty("status", out var statusEl) &&
                    statusEl.ValueKind == JsonValueKind.String)
                {
                    var status = (statusEl.GetString() ?? string.Empty).Trim();
                    if (status.Length > 0 &&
                        !status.Equals("ACCEPTED", StringComparison.OrdinalIgnoreCase) &&
                        !status.Equals("COMPLETED", StringComparison.OrdinalIgnoreCase))
                    {
                        return status;
                    }
                }
            }
        }
        catch (JsonException)
        {
            // Unparseable body: do not assume failure purely from body inspection.
        }

        return null;
    }

    /// <summary>
    /// Flattens the nested components, capabilities and attributes objects into one item per
    /// attribute whose value is not blank; non-object levels are skipped. An entry
    /// main.switch.switch with value "on" becomes ("main", "switch", "switch", "on", unit,
    /// timestamp).
    /// </summary>
    public async Task<SmartThingsDeviceStatusSnapshot> GetDeviceStatusAsync(
        SmartThingsOAuthTokenSnapshot token,
        string deviceId,
        CancellationToken cancellationToken = default)
    {
        var normalizedDeviceId = (deviceId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedDeviceId))
        {
            throw new InvalidOperationException("SmartThings device ID is empty.");
        }

        using var request = CreateBearerRequest(
            HttpMethod.Get,
            "v1/devices/" + Uri.EscapeDataString(normalizedDeviceId) + "/status",
            token);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "SmartThings device status request failed.").ConfigureAwait(false);

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        var states = new List<SmartThingsDeviceStatusItemSnapshot>();

        if (document.RootElement.TryGetProperty("components", out var componentsRaw) &&
            componentsRaw.ValueKind == JsonValueKind.Object)
        {
            foreach (var component in componentsRaw.EnumerateObject())
            {
                if (component.Value.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                foreach (var capability in component.Value.EnumerateObject())
                {
                    if (capability.Value.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    foreach (var attribute in capability.Value.EnumerateObject())
                    {
                        if (attribute.Value.ValueKind != JsonValueKind.Object)
                        {
                            continue;
                        }

                        // ReadStatusValue rather than ReadString, so object or array values keep
                        // their raw JSON text instead of being dropped; a null value reads as
                        // empty and the attribute is skipped.
                        var valueText = ReadStatusValue(attribute.Value, "value");
                        if (string.IsNullOrWhiteSpace(valueText))
                        {
                            continue;
                        }

                        states.Add(new SmartThingsDeviceStatusItemSnapshot(
                            component.Name,
                            capability.Name,
                            attribute.Name,
                            valueText,
                            ReadStatusValue(attribute.Value, "unit"),
                            ReadStatusValue(attribute.Value, "timestamp")));
                    }
                }
            }
        }

        // Sorted case-insensitively by component, capability and attribute, so the list order does
        // not depend on the order of properties in the reply.
        return new SmartThingsDeviceStatusSnapshot(
            normalizedDeviceId,
            states
                .OrderBy(item => item.Component, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.Capability, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.Attribute, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Shared by both grants: the client ID and secret go in a Basic header, the grant fields as a
    /// form-encoded body, and the reply is mapped to a normalized token snapshot.
    /// </summary>
    private async Task<SmartThingsOAuthTokenSnapshot> SendTokenRequestAsync(
        SmartThingsOAuthAppSnapshot app,
        IReadOnlyDictionary<string, string> form,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(app.ClientId) ||
            string.IsNullOrWhiteSpace(app.ClientSecret))
        {
            throw new InvalidOperationException("SmartThings OAuth client ID/secret is not configured.");
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, "oauth/token");
        // The Basic credential is the UTF-8 bytes of "clientId:clientSecret" in Base64, as HTTP
        // Basic authentication defines it.
        var basicBytes = Encoding.UTF8.GetBytes(app.ClientId + ":" + app.ClientSecret);
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Basic",
            Convert.ToBase64String(basicBytes));
        request.Content = new FormUrlEncodedContent(form);

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "SmartThings OAuth token request failed.").ConfigureAwait(false);

        var result = await response.Content.ReadFromJsonAsync<SmartThingsTokenResponse>(
            SerializerOptions,
            cancellationToken).ConfigureAwait(false);

        // A reply without an access token is treated as a failure even when the status was a
        // success.
        if (result is null || string.IsNullOrWhiteSpace(result.AccessToken))
        {
            throw new InvalidOperationException("SmartThings OAuth token response was empty.");
        }

        // Only a refresh request has "refresh_token" in the form; for a code exchange that sends
        // none back, the stored refresh token is empty.
        var refreshToken = string.IsNullOrWhiteSpace(result.RefreshToken)
            ? (form.TryGetValue("refresh_token", out var existingRefreshToken) ? existingRefreshToken : string.Empty)
            : result.RefreshToken;
        // The lifetime is clamped to at least 60 seconds: expires_in of 0 or absent gives 60 s,
        // 86399 stays 86399 s. Both the expiry and the fetch time are stored as UTC round-trip
        // strings.
        var expiresAt = DateTime.UtcNow.AddSeconds(Math.Max(60, result.ExpiresIn));

        return IotIntegrationDefaults.NormalizeToken(new SmartThingsOAuthTokenSnapshot(
            result.AccessToken,
            refreshToken,
            result.TokenType,
            result.Scope,
            result.InstalledAppId,
            expiresAt.ToString("O", CultureInfo.InvariantCulture),
            DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Normalizes the token and refuses an empty access token before anything is sent; expiry is
    /// not checked here, so refreshing stays with the caller.
    /// </summary>
    private static HttpRequestMessage CreateBearerRequest(HttpMethod method, string relativeUri, SmartThingsOAuthTokenSnapshot token)
    {
        token = IotIntegrationDefaults.NormalizeToken(token);
        if (string.IsNullOrWhiteSpace(token.AccessToken))
        {
            throw new InvalidOperationException("SmartThings access token is empty.");
        }

        var request = new HttpRequestMessage(method, relativeUri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
        return request;
    }

    /// <summary>
    /// Any non-success status becomes an InvalidOperationException carrying the prefix, the numeric
    /// code and the raw body, e.g. "SmartThings devices request failed. HTTP 401. {...}".
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string prefix)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        throw new InvalidOperationException($"{prefix} HTTP {(int)response.StatusCode}. {body}");
    }

    /// <summary>
    /// Merges capability ids across all components in first-seen order, deduplicated
    /// case-insensitively; with no components array the list is empty.
    /// </summary>
    private static List<string> ReadCapabilities(JsonElement item)
    {
        var capabilities = new List<string>();
        if (!item.TryGetProperty("components", out var components) ||
            components.ValueKind != JsonValueKind.Array)
        {
            return capabilities;
        }

        foreach (var component in components.EnumerateArray())
        {
            if (!component.TryGetProperty("capabilities", out var list) ||
                list.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var capability in list.EnumerateArray())
            {
                var id = ReadString(capability, "id");
                if (!string.IsNullOrWhiteSpace(id) &&
                    !capabilities.Contains(id, StringComparer.OrdinalIgnoreCase))
                {
                    capabilities.Add(id);
                }
            }
        }

        return capabilities;
    }

    /// <summary>
    /// Returns the first non-blank category name in component order, or an empty string when no
    /// component has one.
    /// </summary>
    private static string ReadPrimaryCategory(JsonElement item)
    {
        if (!item.TryGetProperty("components", out var components) ||
            components.ValueKind != JsonValueKind.Array)
        {
            return string.Empty;
        }

        foreach (var component in components.EnumerateArray())
        {
            if (!component.TryGetProperty("categories", out var categories) ||
                categories.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var category in categories.EnumerateArray())
            {
                var name = ReadString(category, "name");
                if (!string.IsNullOrWhiteSpace(name))
                {
                    return name;
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Reads healthState.state; an absent or non-object healthState gives an empty string, which
    /// BuildStatusSummary then leaves out.
    /// </summary>
    private static string ReadHealthState(JsonElement item)
    {
        if (!item.TryGetProperty("healthState", out var healthState) ||
            healthState.ValueKind != JsonValueKind.Object)
        {
            return string.Empty;
        }

        return ReadString(healthState, "state");
    }

    /// <summary>
    /// Joins room name, health state and at most four capabilities with " / ", leaving out blanks:
    /// room "Kitchen", health "ONLINE" and capabilities switch, switchLevel, refresh, healthCheck,
    /// colorControl give "Kitchen / ONLINE / switch / switchLevel / refresh / healthCheck".
    /// </summary>
    private static string BuildStatusSummary(JsonElement item, IEnumerable<string> capabilities)
    {
        var parts = new List<string>();
        var roomName = ReadString(item, "roomName");
        if (!string.IsNullOrWhiteSpace(roomName))
        {
            parts.Add(roomName);
        }

        var healthState = ReadHealthState(item);
        if (!string.IsNullOrWhiteSpace(healthState))
        {
            parts.Add(healthState);
        }

        foreach (var capability in capabilities.Take(4))
        {
            parts.Add(capability);
        }

        return string.Join(" / ", parts);
    }

    /// <summary>
    /// The element must be a JSON object, since TryGetProperty throws InvalidOperationException on
    /// any other kind. Numbers keep their raw text, so 1.50 stays "1.50"; objects, arrays and null
    /// read as empty.
    /// </summary>
    private static string ReadString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value))
        {
            return string.Empty;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Differs from ReadString only for non-scalar values: null reads as empty, while objects and
    /// arrays come back as their raw JSON text.
    /// </summary>
    private static string ReadStatusValue(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value))
        {
            return string.Empty;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Null => string.Empty,
            _ => value.GetRawText()
        };
    }

    /// <summary>
    /// Holds the token endpoint reply; absent fields keep these defaults, so a missing token_type
    /// reads as "bearer" and a missing expires_in as 0, which SendTokenRequestAsync raises to 60
    /// seconds.
    /// </summary>
    private sealed class SmartThingsTokenResponse
    {
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; } = string.Empty;

        [JsonPropertyName("refresh_token")]
        public string RefreshToken { get; set; } = string.Empty;

        [JsonPropertyName("token_type")]
        public string TokenType { get; set; } = "bearer";

        [JsonPropertyName("expires_in")]
        public int ExpiresIn { get; set; }

        [JsonPropertyName("scope")]
        public string Scope { get; set; } = string.Empty;

        [JsonPropertyName("installed_app_id")]
        public string InstalledAppId { get; set; } = string.Empty;
    }
}

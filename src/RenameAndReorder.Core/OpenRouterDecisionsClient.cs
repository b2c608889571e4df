/*
 * Asks a vision model through OpenRouter whether photos from two cameras show the same moment, and
 * enforces per-run limits on calls and spending. CheckConnectionAsync confirms the key and that
 * the required provider route is listed. DecideAsync checks the limits, builds a chat request with
 * the labelled JPEGs, then parses the model's JSON answer into an OpenRouterDecision. Calls and
 * CostUsd accumulate across every DecideAsync call on one instance. SendAsync turns failed
 * responses into readable HttpRequestException messages.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenameAndReorder.Core;

public sealed class OpenRouterDecisionOptions
{
    /// <summary>
    /// Defaults are 120 calls and 0.50 US dollars per run.
    /// </summary>
    public int MaximumCalls { get; init; } = 120;
    public decimal MaximumCostUsd { get; init; } = 0.5m;
    public SmartSyncAlignmentMode AlignmentMode { get; init; }
}

/// <summary>The AI's answer to one check: whether a photo of each camera shows the same moment, and which.</summary>
public sealed record OpenRouterDecision(bool SameMoment, string? FirstId, string? SecondId, double Confidence, string Reason);

/// <summary>A run's call or spending limit was reached.</summary>
public sealed class OpenRouterLimitException(string message) : Exception(message);

/// <summary>
/// Asks LIQUID D1 ULTRA through OpenRouter whether reduced previews show the same moment. Only a Liquid-only
/// route with zero data retention and no data collection is requested. Calls and cost are counted against
/// the run's limits. The address is the setting PHOTOTIMEFIXER_OPENROUTER_URL, OpenRouter's own by default.
/// </summary>
public sealed class OpenRouterDecisionsClient(HttpClient http, string key, OpenRouterDecisionOptions options)
{
    public const string Model = "liquid/d1-ultra";
    /// <summary>
    /// Used to check the budget before a call, and as the charge when the response reports no cost.
    /// </summary>
    const decimal EstimatedCostPerCall = 0.001m, EstimatedCostPerImage = 0.002m;

    /// <summary>
    /// An environment variable overrides the default address. A trailing slash is enforced so
    /// relative paths can be appended.
    /// </summary>
    readonly string baseAddress = (Environment.GetEnvironmentVariable("PHOTOTIMEFIXER_OPENROUTER_URL") ?? "https://openrouter.ai/api/v1").TrimEnd('/') + "/";

    public int Calls { get; private set; }
    public decimal CostUsd { get; private set; }

    public async Task CheckConnectionAsync(CancellationToken cancellation)
    {
        (await SendAsync(HttpMethod.Get, "key", null, cancellation)).Dispose();
        using var route = await SendAsync(HttpMethod.Get, $"models/{Model}/endpoints", null, cancellation);
        var endpoints = JsonNode.Parse(await route.Content.ReadAsStringAsync(cancellation))?["data"]?["endpoints"]?.AsArray() ?? [];
        // Passes only if some listed endpoint has a provider name starting with the required
        // prefix, ignoring case.
        if (!endpoints.Any(e => ((string?)e?["provider_name"])?.StartsWith("Liquid", StringComparison.OrdinalIgnoreCase) == true))
            throw new HttpRequestException("The Liquid-only route for LIQUID D1 ULTRA is unavailable right now. Try again later, or adjust the clocks manually.");
    }

    public async Task<OpenRouterDecision> DecideAsync(IReadOnlyList<(string Id, byte[] Jpeg)> first, IReadOnlyList<(string Id, byte[] Jpeg)> second, CancellationToken cancellation)
    {
        // The call limit is checked before any request. Once Calls reaches MaximumCalls, every
        // later call fails.
        if (Calls >= options.MaximumCalls) throw new OpenRouterLimitException($"The limit of {options.MaximumCalls:N0} AI requests for this run was reached.");
        // For example, two images per camera give 0.001 + 0.002 × 4 = 0.009 dollars. The request
        // is refused if that would push CostUsd past MaximumCostUsd.
        var estimate = EstimatedCostPerCall + EstimatedCostPerImage * (first.Count + second.Count);
        if (CostUsd + estimate > options.MaximumCostUsd)
            throw new OpenRouterLimitException($"The US ${options.MaximumCostUsd.ToString("0.00", CultureInfo.InvariantCulture)} spending limit for this run was reached.");

        // The allowed time gap in the prompt is wider when aligning until all cameras connect.
        var window = options.AlignmentMode == SmartSyncAlignmentMode.UntilAllCamerasConnect ? "about two minutes" : "about 30 seconds";
        var content = new JsonArray();
        // Each image is preceded by its id as text, so the model can answer with ids that
        // DecideAsync returns.
        foreach (var (label, images) in new[] { ("First camera:", first), ("Second camera:", second) })
        {
            content.Add(new JsonObject { ["type"] = "text", ["text"] = label });
            foreach (var (id, jpeg) in images)
            {
                content.Add(new JsonObject { ["type"] = "text", ["text"] = id });
                content.Add(new JsonObject { ["type"] = "image_url", ["image_url"] = new JsonObject { ["url"] = "data:image/jpeg;base64," + Convert.ToBase64String(jpeg) } });
            }
        }
        // Temperature 0 and a JSON response format are requested. The provider block limits
        // routing to one provider, with no fallbacks, data collection denied and zero data
        // retention. Usage is included so the real cost comes back.
        var body = new JsonObject
        {
            ["model"] = Model,
            ["messages"] = new JsonArray(
                new JsonObject
                {
                    ["role"] = "system",
                    ["content"] = "You compare photos from two cameras. Decide whether a photo of the first camera and a photo of the second camera "
                        + $"show the same moment: the same scene and subjects, taken within {window} of each other. The same venue or the same people alone "
                        + "are not enough. Answer only with JSON: {\"same_moment\": true or false, \"first\": \"id of the first camera's photo\", "
                        + "\"second\": \"id of the second camera's photo\", \"confidence\": 0 to 1, \"reason\": \"one sentence\"}."
                },
                new JsonObject { ["role"] = "user", ["content"] = content }),
            ["temperature"] = 0,
            ["response_format"] = new JsonObject { ["type"] = "json_object" },
            ["provider"] = new JsonObject { ["only"] = new JsonArray("liquid"), ["allow_fallbacks"] = false, ["data_collection"] = "deny", ["zdr"] = true },
            ["usage"] = new JsonObject { ["include"] = true },
        };

        // The call is counted before sending, so a request that fails still counts against the
        // limit.
        Calls++;
        using var response = await SendAsync(HttpMethod.Post, "chat/completions", body, cancellation);
        var answer = JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellation));
        // Adds the cost the response reports, or the estimate when none is reported.
        CostUsd += answer?["usage"]?["cost"]?.GetValue<decimal>() ?? estimate;
        try
        {
            // Trims whitespace and then backticks, so an answer wrapped in a code fence is still
            // read.
            var text = ((string?)answer?["choices"]?[0]?["message"]?["content"] ?? "").Trim().Trim('`');
            // Parses from the first brace. When there is no brace, IndexOf returns −1 and the
            // slice throws ArgumentOutOfRangeException, which the catch below handles as an
            // ArgumentException.
            var decision = JsonNode.Parse(text[text.IndexOf('{')..])!;
            // A missing or false same_moment gives false. A missing confidence gives 0 and a
            // missing reason gives an empty string.
            return new OpenRouterDecision((bool?)decision["same_moment"] == true, (string?)decision["first"], (string?)decision["second"],
                (double?)decision["confidence"] ?? 0, (string?)decision["reason"] ?? "");
        }
        catch (Exception error) when (error is JsonException or ArgumentException or InvalidOperationException or FormatException)
        {
            // An unreadable answer becomes a negative decision rather than an error, and its cost
            // has already been counted.
            return new OpenRouterDecision(false, null, null, 0, "The answer could not be read.");
        }
    }

    /// <summary>
    /// On success the caller owns the returned response and must dispose it.
    /// </summary>
    async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, JsonObject? body, CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(method, baseAddress + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        if (body is not null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        var response = await http.SendAsync(request, cancellation);
        // Any 2xx status is returned as is. Otherwise the body is read for the message, and the
        // response is disposed here.
        if (response.IsSuccessStatusCode) return response;
        var detail = await response.Content.ReadAsStringAsync(cancellation);
        response.Dispose();
        // Known statuses get fixed guidance. Any other status includes the code and the raw body.
        // The status code is carried on the exception.
        throw new HttpRequestException(response.StatusCode switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "OpenRouter did not accept this key. Check it in AI connection.",
            HttpStatusCode.PaymentRequired => "OpenRouter credits are required. Add credits to your OpenRouter account.",
            HttpStatusCode.NotFound or HttpStatusCode.ServiceUnavailable => "The Liquid-only route with zero data retention is unavailable right now. Try again later, or adjust the clocks manually.",
            _ => $"OpenRouter answered {(int)response.StatusCode}: {detail}"
        }, null, response.StatusCode);
    }
}

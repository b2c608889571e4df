// Stand-in for OpenRouter, which can't be reached here. A small server on this machine for just the calls
// that OpenRouterDecisionsClient makes: GET key, GET models/liquid/d1-ultra/endpoints and POST
// chat/completions. It refuses any key but its own, decodes the pictures it is sent, and answers "same
// moment" for the most alike pair of the two cameras when their pixels correlate closely. The usage cost
// is computed from the size of what was sent. Start: dotnet run --project stubs/openrouter -- 5199 test-key
// then set PHOTOTIMEFIXER_OPENROUTER_URL=http://127.0.0.1:5199/api/v1 for the program.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using SkiaSharp;

namespace OpenRouterStub;

public static class OpenRouterStubServer
{
    const double SameMoment = 0.9;

    public static async Task Main(string[] args)
    {
        using var listener = Start(int.Parse(args.ElementAtOrDefault(0) ?? "5199"), args.ElementAtOrDefault(1) ?? "test-key");
        Console.WriteLine($"OpenRouter stand-in listening on {listener.Prefixes.First()}api/v1");
        await Task.Delay(Timeout.Infinite);
    }

    public static HttpListener Start(int port, string key)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(() => Handle(context, key));
            }
        });
        return listener;
    }

    static async Task Handle(HttpListenerContext context, string key)
    {
        var request = context.Request;
        var body = await new StreamReader(request.InputStream).ReadToEndAsync();
        var (status, answer) = request.Headers["Authorization"] != "Bearer " + key
            ? (401, Error(401, "No auth credentials found"))
            : (request.HttpMethod, request.Url!.AbsolutePath) switch
            {
                ("GET", "/api/v1/key") => (200, new JsonObject { ["data"] = new JsonObject { ["label"] = "stand-in", ["usage"] = 0 } }),
                ("GET", "/api/v1/models/liquid/d1-ultra/endpoints") => (200, new JsonObject
                {
                    ["data"] = new JsonObject { ["id"] = "liquid/d1-ultra", ["endpoints"] = new JsonArray(new JsonObject { ["provider_name"] = "Liquid" }) }
                }),
                ("POST", "/api/v1/chat/completions") => Complete(JsonNode.Parse(body)!, body.Length),
                _ => (404, Error(404, "Not found"))
            };
        var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    static JsonObject Error(int code, string message) => new() { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

    static (int, JsonObject) Complete(JsonNode request, int sentCharacters)
    {
        var provider = request["provider"];
        if ((string?)request["model"] != "liquid/d1-ultra" || (string?)provider?["only"]?[0] != "liquid" || (bool?)provider?["allow_fallbacks"] != false
            || (string?)provider?["data_collection"] != "deny" || (bool?)provider?["zdr"] != true)
            return (404, Error(404, "No endpoints found matching your data policy"));

        var sides = new List<(string Id, float[] Pixels)>[] { [], [] };
        var (side, id) = (-1, "");
        foreach (var part in request["messages"]![1]!["content"]!.AsArray())
        {
            var text = (string?)part!["text"] ?? "";
            if (text == "First camera:") side = 0;
            else if (text == "Second camera:") side = 1;
            else if ((string?)part["type"] == "text") id = text;
            else if ((string?)part["image_url"]?["url"] is { } url && side >= 0)
                sides[side].Add((id, Thumbnail(Convert.FromBase64String(url[(url.IndexOf(',') + 1)..]))));
        }
        // No model is run here: the reply is the pair of pictures whose 16 x 12 grey thumbnails
        // correlate most, called the same moment from 0.9 upward, where OpenRouter would return
        // the model's own answer.
        var best = sides[0].SelectMany(a => sides[1].Select(b => (First: a.Id, Second: b.Id, Likeness: Correlation(a.Pixels, b.Pixels))))
            .OrderByDescending(p => p.Likeness).First();
        var same = best.Likeness >= SameMoment;
        var content = new JsonObject
        {
            ["same_moment"] = same, ["first"] = best.First, ["second"] = best.Second, ["confidence"] = Math.Round(Math.Max(0, best.Likeness), 3),
            ["reason"] = same ? "The two pictures show the same scene." : "The pictures show different scenes."
        }.ToJsonString();
        // Tokens are estimated as characters divided by four and priced at fixed rates, where
        // OpenRouter reports the tokens the provider counted and the cost actually charged.
        var (prompt, completion) = (sentCharacters / 4, content.Length / 4);
        return (200, new JsonObject
        {
            ["choices"] = new JsonArray(new JsonObject { ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = content } }),
            ["usage"] = new JsonObject { ["prompt_tokens"] = prompt, ["completion_tokens"] = completion, ["cost"] = prompt * 0.0000002m + completion * 0.0000008m }
        });
    }

    // The picture reduced to 16 x 12 grey values.
    static float[] Thumbnail(byte[] jpeg)
    {
        using var decoded = SKBitmap.Decode(jpeg);
        using var small = decoded.Resize(new SKImageInfo(16, 12), SKSamplingOptions.Default);
        return [.. Enumerable.Range(0, 16 * 12).Select(i => small.GetPixel(i % 16, i / 16)).Select(c => 0.299f * c.Red + 0.587f * c.Green + 0.114f * c.Blue)];
    }

    static double Correlation(float[] a, float[] b)
    {
        var (meanA, meanB) = (a.Average(), b.Average());
        double product = 0, squaresA = 0, squaresB = 0;
        for (var i = 0; i < a.Length; i++)
        {
            product += (a[i] - meanA) * (b[i] - meanB);
            squaresA += (a[i] - meanA) * (a[i] - meanA);
            squaresB += (b[i] - meanB) * (b[i] - meanB);
        }
        return squaresA == 0 || squaresB == 0 ? 0 : product / Math.Sqrt(squaresA * squaresB);
    }
}

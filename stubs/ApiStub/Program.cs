// A stand-in for the remote JSON API that an API connector calls, so the example has a server to
// reach on this machine. Any method and path gets 200 with JSON computed from the request itself:
// the method, the path, the query values, the headers and the body parsed as JSON.
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();

app.Map("/{**path}", async (HttpRequest request) =>
{
    using var reader = new StreamReader(request.Body);
    var body = await reader.ReadToEndAsync();
    return Results.Json(new JsonObject
    {
        ["method"] = request.Method,
        ["path"] = request.Path.Value,
        ["query"] = new JsonObject(request.Query.Select(q => KeyValuePair.Create(q.Key, (JsonNode?)q.Value.ToString()))),
        ["headers"] = new JsonObject(request.Headers.Select(h => KeyValuePair.Create(h.Key, (JsonNode?)h.Value.ToString()))),
        ["body"] = string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body),
    });
});

app.Run();

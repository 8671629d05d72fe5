// Stand-in for MagicView's update server: a local HTTP server that answers
// GET /version with {"version": <code>, "updateUrl": "<url>"}, the version code and download URL
// it is started with. Usage: UpdateServer <port> <versionCode> <updateUrl>
// MagicView finds it through [Version] UpdateServer=http://127.0.0.1:<port> in its INI file.
using System.Net;
using System.Text.Json;

if (args.Length < 3 || !int.TryParse(args[0], out int port) || !int.TryParse(args[1], out int versionCode))
{
    Console.Error.WriteLine("usage: UpdateServer <port> <versionCode> <updateUrl>");
    return 1;
}

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Update server on http://127.0.0.1:{port}/version: version {versionCode}, {args[2]}");

while (true)
{
    var context = await listener.GetContextAsync();
    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url?.PathAndQuery}");
    if (context.Request.Url?.AbsolutePath == "/version")
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(new { version = versionCode, updateUrl = args[2] });
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(body);
    }
    else
    {
        context.Response.StatusCode = 404;
    }
    context.Response.Close();
}

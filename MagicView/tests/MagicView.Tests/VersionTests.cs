using System.Net;
using System.Net.Sockets;
using System.Text;
using MagicView.Helpers;
using MagicView.Services;

namespace MagicView.Tests;

[Collection("ini")]
public class VersionTests
{
    /// <summary>Answers one request on 127.0.0.1 with the body given; hands back the query it was asked.</summary>
    private static (string Url, Task<string?> Query) Serve(string body)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        return ($"http://127.0.0.1:{port}/", Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
            listener.Stop();
            return context.Request.Url?.PathAndQuery;
        }));
    }

    [Fact]
    public async Task OnlineVersionCode_AsksTheServerNamedInTheIni()
    {
        var (url, query) = Serve("""{"version": 2, "updateUrl": "http://127.0.0.1/MagicView-2.zip"}""");
        new IniFileHelper().WriteValue("Version", "UpdateServer", url);

        var info = await new MagicView.Services.Version().OnlineVersionCode(1, "1.0 beta");

        Assert.Equal((2, "http://127.0.0.1/MagicView-2.zip"), (info.Version, info.UpdateUrl));
        Assert.Equal("/version?versionCode=1&versionName=1.0%20beta", await query.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task OnlineVersionCode_GivesVersionZeroWithoutAServerOrAnswer()
    {
        new IniFileHelper().WriteValue("Version", "UpdateServer", "");
        Assert.Equal((0, ""), await Ask());

        var (url, query) = Serve("not json");
        new IniFileHelper().WriteValue("Version", "UpdateServer", url);
        Assert.Equal((0, ""), await Ask());
        await query.WaitAsync(TimeSpan.FromSeconds(10));

        static async Task<(int, string)> Ask()
        {
            var info = await new MagicView.Services.Version().OnlineVersionCode(1, "1.0");
            return (info.Version, info.UpdateUrl);
        }
    }
}

public class TempFileServiceTests
{
    [Fact]
    public void ClearCache_DeletesTheCacheFolder()
    {
        using var dir = new TempFolder();
        var cache = Directory.CreateDirectory(dir.File("cache/sub")).Parent!.FullName;
        File.WriteAllText(dir.File("cache/a.png"), "x");
        var service = new TempFileService(cache);

        service.ClearCache();
        service.ClearCache();

        Assert.False(Directory.Exists(cache));
    }
}

// Stand-in for an IPTV provider's Xtream Codes server (and the program's update server),
// which can't be had here; it serves a catalogue file of its own.
using XtreamServer;

var port = 8080;
string? catalogPath = null;
for (var i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--port") port = int.Parse(args[++i]);
    else if (args[i] == "--catalog") catalogPath = args[++i];
}

// Only the catalogue's single account can log in here.
using var server = Server.Start(port, catalogPath);
var a = server.Catalog.Account;
var login = $"username={Uri.EscapeDataString(a.Username)}&password={Uri.EscapeDataString(a.Password)}";
Console.WriteLine($"Xtream stand-in listening on {server.BaseUrl}");
Console.WriteLine($"Login:     {a.Username} / {a.Password}");
Console.WriteLine($"API:       {server.BaseUrl}/player_api.php?{login}");
Console.WriteLine($"M3U:       {server.BaseUrl}/get.php?{login}&type=m3u_plus");
Console.WriteLine($"Update:    {server.BaseUrl}/update.json");
Console.WriteLine("Press Ctrl+C to stop.");

var done = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => done.Set();
done.Wait();

// Stand-in start: serves the local replacement of the online services until Enter is pressed.
using Pribeno.Stubs.OnlineServices;

var url = args.Length > 0 ? args[0] : "http://localhost:5080";
var app = await LocalOnlineServices.StartAsync(url, Path.Combine(AppContext.BaseDirectory, "data"));
Console.WriteLine($"DWZ list: {url}/dwz/dwzliste  update description: {url}/update.json  (Enter stops)");
Console.ReadLine();
await app.StopAsync();

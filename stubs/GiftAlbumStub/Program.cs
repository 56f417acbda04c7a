// Stand-in for the gift-album site, for running PhotoDesk against this machine (not the real site).
//   dotnet run --project stubs/GiftAlbumStub -- --urls http://127.0.0.1:5080 --uploadKey <key> [--dataDir <folder>]
// Point the app at it with "GiftAlbumUrl": "http://127.0.0.1:5080/" in defaults.json.
using GiftAlbumStub;

var options = new GiftAlbumStubOptions();
new ConfigurationBuilder().AddCommandLine(args).AddEnvironmentVariables("GIFTALBUMSTUB_").Build().Bind(options);
await using var server = await GiftAlbumStubServer.StartAsync(options);
Console.WriteLine($"Gift-album site stand-in: {server.BaseUrl}, data {server.DataDir}");
await server.WaitForShutdownAsync();

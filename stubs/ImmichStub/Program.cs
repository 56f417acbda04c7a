// Stand-in for the Immich server, for running PhotoDesk against this machine (not Immich itself).
//   dotnet run --project stubs/ImmichStub -- --urls http://127.0.0.1:2283 [--email a@b.c --password pw
//       --name Name --userId <uuid> --apiKey <key> --dataDir <folder>]
using ImmichStub;

var options = new ImmichStubOptions();
new ConfigurationBuilder().AddCommandLine(args).AddEnvironmentVariables("IMMICHSTUB_").Build().Bind(options);
await using var server = await ImmichStubServer.StartAsync(options);
Console.WriteLine($"Immich stand-in: {server.BaseUrl} user {options.Email} / {options.Password}, data {server.DataDir}");
await server.WaitForShutdownAsync();

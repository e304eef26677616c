// Stands in for the platform's web API, which can't be had here. Start it with
//   dotnet run --project stubs/PlatformApi -- --urls http://127.0.0.1:5080 [--seed other-seed.json]
PlatformApi.PlatformServer.Build(args).Run();

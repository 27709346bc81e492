// Stand-in for the device service and the Xtream-style provider panel: entry point (dotnet run --project stubs/server -- --urls http://127.0.0.1:8090).
StandInServer.Build(args).Run();

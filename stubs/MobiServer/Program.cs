// Server stand-in entry: dotnet run --project stubs/MobiServer -- --urls http://127.0.0.1:5080
Ixroto.Mobi.Server.MobiServer.Build(args).Run();

// The stand-in: local answers for the outside services ModLaunch asks, one file per service, routed by path.
//   dotnet run --project stubs/StandIn -- --urls http://127.0.0.1:8790 [--data DIR] [--tokenSeconds N]
// DIR holds each service's data (default: the data folder beside this file); N is how many seconds Firebase's id
// tokens live (default 3600). ModLaunch is sent here with MODLAUNCH_HOSTS=host=http://127.0.0.1:8790,... (see README.md).

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var data = app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data");

Steam.Map(app, Path.Combine(data, "steam.json"));
Thunderstore.Map(app, Path.Combine(data, "thunderstore"));
Modrinth.Map(app, Path.Combine(data, "modrinth"));
Mojang.Map(app, Path.Combine(data, "mojang"));
Fabric.Map(app, Path.Combine(data, "fabric"));
Anthropic.Map(app);
Firebase.Map(app);
ProfileCodes.Map(app);

app.Run();

// Server stand-in's start: dotnet MayChuGia.dll <port>
var app = MayChuGia.MayChu.Tao(args.Length > 0 ? int.Parse(args[0]) : 5080);
app.Run();

// Stand-in for SQL Server: `dotnet run --project stubs/SqlServer -- <port>` serves SqlClient on
// 127.0.0.1:<port> until it is stopped.
using Stubs.SqlServer;

using var server = new TdsServer(int.Parse(args.FirstOrDefault() ?? "14330"));
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}");
Thread.Sleep(Timeout.Infinite);

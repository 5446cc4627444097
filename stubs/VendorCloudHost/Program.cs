// Starts the vendor-cloud stand-in on http://127.0.0.1:PORT/ (PORT from the first argument, else
// 7599, the port that the shipped Valvarel:UpdateUrl names) until Ctrl-C.
using Valvarel.RemoteAdministrator.Stubs;

var port = args.Length > 0 ? int.Parse(args[0]) : 7599;
using var cloud = VendorCloud.Start(port);
Console.WriteLine($"Vendor cloud stand-in on http://127.0.0.1:{port}/ (licences are always refused). Ctrl-C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;

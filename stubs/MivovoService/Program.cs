// STAND-IN for the MIVOVO service, the account service the program signs in to (port 7700), and for
// the servers it hosts, none of which is part of this code. It answers what ChatClient sends over
// TLS, on a self-signed certificate made at start, and keeps everything in memory: stopping it
// forgets all. The usernames after the port are the developers, who see the developer page.
//
//   dotnet run --project stubs/MivovoService -- [port [developer...]]

using System.Net;
using System.Security.Cryptography;
using Mivovo.StandIns;

var port = args.Length > 0 && int.TryParse(args[0], out var asked) ? asked : 7700;
using var certificate = MivovoService.MakeCertificate();
var service = new MivovoService(IPAddress.Loopback, port, certificate);
service.State.Developers.UnionWith(args.Skip(1));
service.Start();

Console.WriteLine($"MIVOVO service stand-in on 127.0.0.1:{port}, hosted servers on ports {service.State.FirstServerPort}-{service.State.LastServerPort + 1} (voice on each one's port+1).");
Console.WriteLine($"Certificate SHA-256 {certificate.GetCertHashString(HashAlgorithmName.SHA256)}. Everything is kept in memory; Ctrl+C stops it.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
await stop.Task;
service.Stop();

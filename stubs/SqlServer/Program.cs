// Part of the SQL Server stand-in (TDS server on SQLite) for local runs and tests: command line and listener.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SqlServerStandIn;

// Listens only on the loopback interface, by default on port 14333 where SQL Server uses 1433, and
// without --cert presents a new self-signed localhost certificate at each start.
int port = 14333; string data = "data"; string? certFile = null, certPassword = null;
var init = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
for (int i = 0; i + 1 < args.Length; i += 2)
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--data": data = args[i + 1]; break;
        case "--init": var kv = args[i + 1].Split('=', 2); init[kv[0]] = Path.GetFullPath(kv[1]); break;
        case "--cert": certFile = args[i + 1]; break;
        case "--cert-password": certPassword = args[i + 1]; break;
        default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
    }
Directory.CreateDirectory(data);
var engine = new Engine(Path.GetFullPath(data), init);
var cert = certFile != null ? X509CertificateLoader.LoadPkcs12FromFile(certFile, certPassword) : SelfSigned();
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"listening on {port}");
int spid = 50;
while (true)
{
    var client = listener.AcceptTcpClient();
    client.NoDelay = true;
    var id = (ushort)Interlocked.Increment(ref spid);
    new Thread(() => new TdsConnection(client, engine, cert, id).Run()) { IsBackground = true }.Start();
}

static X509Certificate2 SelfSigned()
{
    using var rsa = RSA.Create(2048);
    var req = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var san = new SubjectAlternativeNameBuilder(); san.AddDnsName("localhost"); req.CertificateExtensions.Add(san.Build());
    req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    using var c = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    return X509CertificateLoader.LoadPkcs12(c.Export(X509ContentType.Pfx), null);
}

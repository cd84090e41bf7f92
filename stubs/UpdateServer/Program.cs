// Stand-in for the HTTPS servers that the programs name (updates.example, news.example,
// downloads.example), which can't be had here: serves the files of one folder as bytes on
// 127.0.0.1:443, whatever the host name, with the certificate made by stubs/trust-stub-cert.sh.
//   usage: UpdateServer <folder> <cert.pem> <key.pem>
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.FileProviders;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: UpdateServer <folder> <cert.pem> <key.pem>");
    return 2;
}
var cert = X509Certificate2.CreateFromPemFile(args[1], args[2]);

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(System.Net.IPAddress.Loopback, 443, l => l.UseHttps(cert)));

var app = builder.Build();
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.GetFullPath(args[0])),
    ServeUnknownFileTypes = true,
    DefaultContentType = "application/octet-stream",
});
app.Run();
return 0;

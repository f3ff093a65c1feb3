// Stand-in for the company's endpoint (/Comms/) and the account service (/Atlas/), so that the
// client can run and be tested here; neither real service can be had. See ../shared/protocol.md.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using ELTENOR.Superlite.Helpers;
using ELTENOR.Superlite.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace ELTENOR.Superlite.Stubs
{
    public class Program
    {
        private const string ClientId = "lite-client";
        private const string ClientSecret = "stand-in-secret";
        private const int DownloadChunkSize = 65536;

        // Chunks of each file being sent, by file hash and part number
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<int, CommsChunkModel>> uploads = new ConcurrentDictionary<string, ConcurrentDictionary<int, CommsChunkModel>>();
        // Files being received, by email address and file hash
        private static readonly ConcurrentDictionary<string, (byte[] Bytes, string Password, string EncryptedPassword)> downloads = new ConcurrentDictionary<string, (byte[], string, string)>();
        // The TLS certificate, whose key is also the endpoint's transfer key
        private static X509Certificate2 certificate;

        public static void Main(string[] args)
        {
            certificate = CreateCertificate();
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "localhost.pem"), certificate.ExportCertificatePem());

            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, 8443, listen => listen.UseHttps(certificate)));
            WebApplication app = builder.Build();

            // Every endpoint call must carry the access headers
            app.Use(async (context, next) =>
            {
                if (context.Request.Path.StartsWithSegments("/Comms") && (context.Request.Headers["CF-Access-Client-Id"] != ClientId || context.Request.Headers["CF-Access-Client-Secret"] != ClientSecret))
                {
                    context.Response.StatusCode = 403;
                    return;
                }
                await next();
            });

            app.MapPost("/Comms/BeginTransfer", BeginTransfer);
            app.MapPost("/Comms/ReceiveChunk", (CommsChunkModel chunk) =>
            {
                if (!uploads.TryGetValue(chunk.fileHash, out var chunks))
                {
                    return false;
                }
                chunks[chunk.partNumber] = chunk;
                return true;
            });
            app.MapPost("/Comms/EndTransfer", EndTransfer);
            app.MapPost("/Comms/LiteListAvaliableFiles", ListFiles);
            app.MapPost("/Comms/LiteStartDownload", StartDownload);
            app.MapPost("/Comms/LiteDownloadChunk", DownloadChunk);
            app.MapPost("/Comms/LiteEndTransfer", (LiteEndTransferModel end) =>
            {
                downloads.TryRemove(end.EmailAddress + "/" + end.FileHash, out _);
                Console.WriteLine("Download of " + end.FileHash + " by " + end.EmailAddress + " ended: " + (end.WasSuccess ? "success" : end.ErrorMessage));
                return true;
            });
            app.MapPost("/Atlas/LiteAccountAuthenticate", async (HttpRequest request) =>
            {
                IFormCollection form = await request.ReadFormAsync();
                return FindAccount(account => (string)account["EmailAddress"] == form["emailAddress"] && (string)account["Pin"] == form["pin"])
                    ?? JsonNode.Parse("{\"Message\": \"The email address or PIN is not correct.\"}");
            });
            app.MapPost("/Atlas/RetrieveProfile", async (HttpRequest request) =>
            {
                IFormCollection form = await request.ReadFormAsync();
                return FindAccount(account => (string)account["ProfileIdentifier"] == form["endpoint"]);
            });
            app.Run();
        }

        private static async Task<BeginRequestModel> BeginTransfer(HttpRequest request)
        {
            IFormCollection form = await request.ReadFormAsync();
            uploads[form["fileHash"]] = new ConcurrentDictionary<int, CommsChunkModel>();
            return new BeginRequestModel
            {
                TempFileName = Guid.NewGuid().ToString(),
                MaxConcurrentTransfers = 2,
                PublicKey = Convert.ToBase64String(Encoding.UTF8.GetBytes(certificate.ExportCertificatePem()))
            };
        }

        /// <summary>
        /// Decrypts the name and the chunks, joins them in order and stores the file when its hash is right.
        /// </summary>
        private static async Task<bool> EndTransfer(HttpRequest request)
        {
            IFormCollection form = await request.ReadFormAsync();
            if (!uploads.TryRemove(form["fileHash"], out var chunks))
            {
                return false;
            }
            string name = Path.GetFileName(EncryptViaCipher.Decrypt(form["fileName"], DecryptPassword(form["fileNamePassword"])));
            byte[] file = chunks.OrderBy(chunk => chunk.Key)
                .SelectMany(chunk => Convert.FromBase64String(EncryptViaCipher.Decrypt(chunk.Value.chunk, DecryptPassword(chunk.Value.passPhrase))))
                .ToArray();
            if (Convert.ToHexStringLower(SHA256.HashData(file)) != form["fileHash"])
            {
                return false;
            }
            string folder = Path.Combine("data", form["senderId"]);
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, name), file);
            return true;
        }

        private static ReceiveFileList[] ListFiles(string emailAddress)
        {
            DirectoryInfo folder = new DirectoryInfo(Path.Combine("data", emailAddress));
            return folder.Exists ? folder.GetFiles().Select(file => new ReceiveFileList { FileName = file.Name, Bytes = (int)file.Length }).ToArray() : new ReceiveFileList[0];
        }

        /// <summary>
        /// Keeps the file with a new password, sent encrypted for the client's certificate.
        /// </summary>
        private static IResult StartDownload(LiteStartDownloadModel start)
        {
            string path = Path.Combine("data", start.EmailAddress, Path.GetFileName(start.FileName));
            if (!File.Exists(path))
            {
                return Results.NotFound();
            }
            byte[] bytes = File.ReadAllBytes(path);
            string hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
            string password = EncryptViaCipher.GeneratePassword(64);
            using (X509Certificate2 client = X509Certificate2.CreateFromPem(Encoding.UTF8.GetString(Convert.FromBase64String(start.PublicCertificate))))
            using (RSA rsa = client.GetRSAPublicKey())
            {
                string encryptedPassword = Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(password), RSAEncryptionPadding.OaepSHA1));
                downloads[start.EmailAddress + "/" + hash] = (bytes, password, encryptedPassword);
                return Results.Json(new LiteStartDownloadResponseModel { Hash = hash, Chunks = (bytes.Length + DownloadChunkSize - 1) / DownloadChunkSize, Password = encryptedPassword });
            }
        }

        private static IResult DownloadChunk(string fileHash, int chunkNumber, string emailAddress)
        {
            if (!downloads.TryGetValue(emailAddress + "/" + fileHash, out var download))
            {
                return Results.NotFound();
            }
            byte[] chunk = download.Bytes.Skip(chunkNumber * DownloadChunkSize).Take(DownloadChunkSize).ToArray();
            return Results.Json(new LiteReceiveChunkResponse { Chunk = EncryptViaCipher.Encrypt(Convert.ToBase64String(chunk), download.Password), Password = download.EncryptedPassword });
        }

        /// <summary>
        /// The first account in accounts.json that matches, without its PIN, with HasExpired and Message set from ExpiresAt.
        /// </summary>
        private static JsonObject FindAccount(Func<JsonObject, bool> match)
        {
            JsonObject account = JsonNode.Parse(File.ReadAllText("accounts.json"))["Accounts"].AsArray().Select(node => node.AsObject()).FirstOrDefault(match);
            if (account == null)
            {
                return null;
            }
            DateTime expiresAt = (DateTime)account["ExpiresAt"];
            account.Remove("Pin");
            account["HasExpired"] = expiresAt < DateTime.UtcNow;
            account["Message"] = expiresAt < DateTime.UtcNow ? "This account expired on " + expiresAt.ToString("yyyy-MM-dd") + "." : "Signed in.";
            return account;
        }

        private static string DecryptPassword(string encrypted)
        {
            using (RSA rsa = certificate.GetRSAPrivateKey())
            {
                return Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(encrypted), RSAEncryptionPadding.OaepSHA1));
            }
        }

        private static X509Certificate2 CreateCertificate()
        {
            using (RSA rsa = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                names.AddDnsName("acme.localhost");
                request.CertificateExtensions.Add(names.Build());
                using (X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)))
                {
                    return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
                }
            }
        }
    }
}

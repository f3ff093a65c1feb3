/*
 * Runs the command-line transfer client: it checks the arguments, signs in through AtlasClient,
 * and then prints the profile, or checks that the account's endpoint answers and sends, lists or
 * receives files. State passes through public static fields: Main sets profile and EmailAddress at
 * sign-in for the commands to use, Send fills FilesToSend for FileSend, and after
 * ProcessFilesToSend returns Send reads CancelTransfer, ErrorTransfer and Exception. Every path
 * returns 0 on success or 1 on failure, and the finally block flushes the log even when an
 * exception escapes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ELTENOR.Superlite.Extensions;
using ELTENOR.Superlite.Helpers;
using ELTENOR.Superlite.Models;
using Serilog;

namespace ELTENOR.Superlite
{
    /// <summary>
    /// The start: signs in with an email address and PIN, then sends, lists or receives files.
    /// </summary>
    class Program
    {
        /// <summary>
        /// ProcessFilesToSend takes no arguments, so the list reaches it through this field; Send
        /// assigns it, and tests set it directly.
        /// </summary>
        public static IEnumerable<string> FilesToSend = new List<string>();
        /// <summary>
        /// The Ctrl+C handler in Send sets this flag, and nothing in Main clears it, so it stays
        /// true for later runs in the same process unless a caller resets it.
        /// </summary>
        public static bool CancelTransfer;
        /// <summary>
        /// Holds the sign-in answer; List, Receive and ShowProfile read its ProfileIdentifier, so
        /// they must run only after Main has signed in.
        /// </summary>
        public static AuthModel profile;
        public static string EmailAddress;
        /// <summary>
        /// Send reads the flag after ProcessFilesToSend and prints Exception.Message, so whatever
        /// sets the flag must also set Exception.
        /// </summary>
        public static bool ErrorTransfer;
        public static Exception Exception;
        /// <summary>
        /// Pass phrase of the encrypted settings in App.config.
        /// </summary>
        public static string EncryptionPassword = "lite-transfer-settings";

        private const string Usage = "Usage: Transfer <email> <pin> send FILE... | list | receive NAME [FOLDER] | profile";

        public static int Main(string[] args)
        {
            // Logs at Debug level to transfer.log in the working directory.
            Serilog.Log.Logger = new Serilog.LoggerConfiguration().MinimumLevel.Debug().WriteTo.File("transfer.log").CreateLogger();
            try
            {
                string command = args.Length > 2 ? args[2] : "";
                // For example, "x 1 list" gives command "list" and needs 3 arguments, while "send"
                // with no file path has only 3 of the 4 it needs and prints the usage. An unknown
                // word such as "upload" also returns 1 before any sign-in.
                int needed = command == "send" || command == "receive" ? 4 : 3;
                if (args.Length < needed || !new[] { "send", "list", "receive", "profile" }.Contains(command))
                {
                    Console.WriteLine(Usage);
                    return 1;
                }

                // Every command signs in first; an expired account goes no further
                Services.AtlasClient atlas = new Services.AtlasClient();
                EmailAddress = args[0];
                profile = atlas.LiteAccountAuthenticate(args[0], args[1]);
                // A wrong PIN gets an answer with only Message set, so the empty ProfileIdentifier
                // sends it here and Message is printed. An expired account is stopped by
                // HasExpired.
                if (profile == null || string.IsNullOrEmpty(profile.ProfileIdentifier) || profile.HasExpired)
                {
                    Console.WriteLine(profile == null ? "Unable to reach the account service." : profile.Message);
                    return 1;
                }
                // The profile command skips the endpoint check and needs only the account service.
                if (command == "profile")
                {
                    return ShowProfile(atlas);
                }

                // A missing setting or a wrong pass phrase makes this throw, and nothing here
                // catches it; only the finally runs.
                string privateNetworkDomain = EncryptViaCipher.Decrypt(System.Configuration.ConfigurationManager.AppSettings["PrivateNetworkDomain"], EncryptionPassword);
                if (!atlas.IsEndpointOnline(profile.ProfileIdentifier, privateNetworkDomain))
                {
                    Console.WriteLine("The endpoint " + profile.ProfileIdentifier + " is offline.");
                    return 1;
                }
                switch (command)
                {
                    case "send":
                        // Every argument after the command word is taken as a file path.
                        return Send(args.Skip(3).ToList());
                    case "list":
                        return List();
                    default:
                        // For receive, args[3] is the file name, and an optional fifth argument
                        // sets the target folder.
                        return Receive(args[3], args.Length > 4 ? args[4] : Directory.GetCurrentDirectory());
                }
            }
            finally
            {
                Serilog.Log.CloseAndFlush();
            }
        }

        /// <summary>
        /// Sends the files with FileSend, a line for each change of its progress; Ctrl+C skips the files not yet begun.
        /// </summary>
        private static int Send(List<string> files)
        {
            FilesToSend = files;
            FileSend fileSend = new FileSend();
            // The handler reads FileSend's public counters when each event fires; curFile counts
            // from zero, so 1 is added to it.
            fileSend.OnProgressChanged += (sender, e) => Console.WriteLine(string.Format("File {0} of {1}: {2} {3} ({4} of {5} chunks)", fileSend.curFile + 1, fileSend.totalFiles, fileSend.curFileName, fileSend.curStep, fileSend.chunksSent, fileSend.totalChunks));
            Console.CancelKeyPress += (sender, e) =>
            {
                // Setting Cancel keeps the process running, so the current file can finish while
                // later ones are skipped. The handler is added on every call and never removed.
                e.Cancel = true;
                CancelTransfer = true;
            };
            fileSend.ProcessFilesToSend();
            if (ErrorTransfer)
            {
                Console.WriteLine(Exception.Message);
                return 1;
            }
            return 0;
        }

        private static int List()
        {
            ReceiveFileList[] files = new ReceiveHelper(profile.ProfileIdentifier).GetFileList();
            // GetFileList returning null means failure, whereas an empty array means no files are
            // waiting.
            if (files == null)
            {
                Console.WriteLine("Unable to list the files waiting.");
                return 1;
            }
            if (files.Length == 0)
            {
                Console.WriteLine("No files are waiting.");
            }
            foreach (ReceiveFileList file in files)
            {
                Console.WriteLine(file.FileName + "\t" + file.Bytes.HumanReadableFileSize());
            }
            return 0;
        }

        /// <summary>
        /// Downloads the file chunk by chunk into the folder and checks it against its hash.
        /// </summary>
        private static int Receive(string fileName, string folder)
        {
            ReceiveHelper receive = new ReceiveHelper(profile.ProfileIdentifier);
            // A null answer, such as for a name that was never sent, ends the command with 1
            // before any file is created.
            LiteStartDownloadResponseModel download = receive.LiteStartDownload(fileName);
            if (download == null)
            {
                Console.WriteLine("Unable to start receiving " + fileName + ".");
                return 1;
            }

            string filePath = Path.Combine(folder, fileName);
            string error = null;
            // FileMode.Create replaces any file of the same name, and the file is created before
            // the first chunk arrives, so a failed run leaves a partial file behind.
            using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            using (RSA privateKey = download.Certificate.GetRSAPrivateKey())
            {
                // The server fixes the count; zero chunks gives an empty file, which the hash
                // check then judges.
                for (int chunkNumber = 0; chunkNumber < download.Chunks; chunkNumber++)
                {
                    LiteReceiveChunkResponse chunk = receive.LiteDownloadChunk(download.Hash, chunkNumber, EmailAddress);
                    if (chunk == null)
                    {
                        error = "Unable to receive chunk " + chunkNumber + " of " + fileName + ".";
                        break;
                    }
                    // The chunk's password comes encrypted for the one-time certificate
                    string passPhrase = privateKey.Decrypt(Convert.FromBase64String(chunk.Password), RSAEncryptionPadding.OaepSHA1).GetString();
                    // There are two layers: chunk.Chunk is EncryptViaCipher output under the
                    // decrypted pass phrase, and the text it decrypts to is itself base64 of the
                    // raw bytes. A wrong pass phrase throws CryptographicException, which escapes
                    // Receive, so LiteEndTransfer is not called.
                    byte[] bytes = Convert.FromBase64String(EncryptViaCipher.Decrypt(chunk.Chunk, passPhrase));
                    fs.Write(bytes, 0, bytes.Length);
                }
            }
            // The hash is taken only after the using block has closed the stream, so every written
            // byte is counted; GetSha256Hash gives lowercase hex, so download.Hash must use the
            // same form to match.
            if (error == null && EncryptionHelper.GetSha256Hash(filePath) != download.Hash)
            {
                error = "The received file " + fileName + " does not match its hash.";
            }
            // The server learns the outcome either way, with the error text on failure and null on
            // success.
            receive.LiteEndTransfer(download.Hash, error == null, error);
            Console.WriteLine(error ?? "Received " + filePath);
            return error == null ? 0 : 1;
        }

        /// <summary>
        /// Prints the profile that the account service holds for the signed in account.
        /// </summary>
        private static int ShowProfile(Services.AtlasClient atlas)
        {
            // The profile identifier travels as the service's "endpoint" parameter.
            AuthModel details = atlas.RetrieveProfile(profile.ProfileIdentifier);
            if (details == null)
            {
                Console.WriteLine("Unable to retrieve the profile.");
                return 1;
            }
            Console.WriteLine(details.LegalName + " (trading as " + details.TradingName + ")");
            Console.WriteLine(details.Address);
            Console.WriteLine("Phone: " + details.PhoneOffice + ", email: " + details.EmailOffice);
            // A null RemainingTransfer prints "not set".
            Console.WriteLine("Remaining transfers: " + (details.RemainingTransfer?.ToString() ?? "not set") + ", expires " + details.ExpiresAt.ToString("yyyy-MM-dd"));
            return 0;
        }
    }
}

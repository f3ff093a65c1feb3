/*
 * Calls Program.Main in-process with the console captured, and expects an account service and
 * endpoint to be reachable through the configured settings, holding the accounts and profile the
 * assertions name. They cover bad arguments, sign-in failures, the profile command, the online
 * check, a full send, list and receive, failing sends, and cancellation through FileSend directly.
 */
using System;
using System.IO;
using System.Linq;
using ELTENOR.Superlite.Extensions;
using ELTENOR.Superlite.Helpers;
using ELTENOR.Superlite.Services;
using Xunit;

namespace ELTENOR.Superlite.Tests
{
    /// <summary>
    /// Runs the start against the stand-in (stubs/run); these share Program's static fields, so they run one at a time.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own temporary folder,
        /// which is not deleted here.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        public ProgramTests()
        {
            // Static flags outlive each Main call in the process, so they are reset to keep one
            // test's failure or cancel from reaching the next.
            Program.ErrorTransfer = false;
            Program.CancelTransfer = false;
        }

        [Fact]
        public void StartRefusesBadArgumentsWrongPinAndExpiredAccount()
        {
            // "upload" is not a command, so this ends with the usage text before any sign-in.
            var usage = Run("alice@example.com", "1234", "upload");
            var wrongPin = Run("alice@example.com", "9999", "list");
            var expired = Run("bob@example.com", "1234", "profile");

            Assert.Equal((1, true), (usage.Code, usage.Output.StartsWith("Usage:")));
            Assert.Equal((1, "The email address or PIN is not correct."), (wrongPin.Code, wrongPin.Output.Trim()));
            // The service builds this message from the account's ExpiresAt.
            Assert.Equal((1, "This account expired on 2020-01-31."), (expired.Code, expired.Output.Trim()));
        }

        [Fact]
        public void ProfilePrintsTheAccountServicesProfile()
        {
            var result = Run("alice@example.com", "1234", "profile");

            Assert.Equal(0, result.Code);
            Assert.Contains("Acme Trading Limited (trading as Acme)", result.Output);
            Assert.Contains("Remaining transfers: 25, expires 2099-12-31", result.Output);
        }

        [Fact]
        public void EndpointIsOnlineOnlyWhenItAnswers()
        {
            AtlasClient atlas = new AtlasClient();

            Assert.True(atlas.IsEndpointOnline("acme", "localhost:8443"));
            // The host "nosuchendpoint.invalid" cannot resolve, so no HTTP answer comes back.
            Assert.False(atlas.IsEndpointOnline("nosuchendpoint", "invalid"));
        }

        [Fact]
        public void SentFilesAreListedAndReceivedBack()
        {
            // The 300000-byte file spans several chunks while the 1000-byte one fits in one; the
            // contents are random.
            string big = WriteFile("big", new Random().NextBytes, 300000);
            string small = WriteFile("small", new Random().NextBytes, 1000);

            var sent = Run("alice@example.com", "1234", "send", big, small);
            var listed = Run("alice@example.com", "1234", "list");
            string received = Directory.CreateDirectory(Path.Combine(folder, "received")).FullName;
            var receivedBig = Run("alice@example.com", "1234", "receive", Path.GetFileName(big), received);
            // A fresh GUID in the name ensures the file cannot exist, so starting the download
            // fails with code 1.
            var missing = Run("alice@example.com", "1234", "receive", "missing-" + Guid.NewGuid(), received);

            Assert.Equal(0, sent.Code);
            // The five chunks come from FileSend's chunking of 300000 bytes.
            Assert.Contains("(5 of 5 chunks)", sent.Output);
            Assert.Contains(Path.GetFileName(big) + "\t" + 300000.HumanReadableFileSize(), listed.Output);
            Assert.Contains(Path.GetFileName(small) + "\t" + 1000.HumanReadableFileSize(), listed.Output);
            Assert.Equal(0, receivedBig.Code);
            // The received file must match the sent one byte for byte, on top of the hash check
            // Receive makes.
            Assert.Equal(File.ReadAllBytes(big), File.ReadAllBytes(Path.Combine(received, Path.GetFileName(big))));
            Assert.Equal(1, missing.Code);
        }

        [Fact]
        public void EmptyFileFailsWithTheCodesMessage()
        {
            var result = Run("alice@example.com", "1234", "send", WriteFile("empty", bytes => { }, 0));

            Assert.Equal(1, result.Code);
            Assert.EndsWith("Attempted to transfer empty (0 byte) file.", result.Output.Trim());
        }

        [Fact]
        public void FailingChunkWorkerFailsTheFileInsteadOfHanging()
        {
            string file = WriteFile("unsent", new Random().NextBytes, 1000);
            string retryAttempts = System.Configuration.ConfigurationManager.AppSettings["RetryAttempts"];
            // Clearing RetryAttempts in the in-memory settings makes the chunk send fail, and the
            // finally restores it for later tests. The 60-second wait turns a hang into a failed
            // assertion.
            System.Configuration.ConfigurationManager.AppSettings.Set("RetryAttempts", null);
            try
            {
                var send = System.Threading.Tasks.Task.Run(() => Run("alice@example.com", "1234", "send", file));

                Assert.True(send.Wait(TimeSpan.FromSeconds(60)));
                Assert.Equal((1, "Failed to transfer file"), (send.Result.Code, send.Result.Output.Trim().Split('\n').Last()));
            }
            finally
            {
                System.Configuration.ConfigurationManager.AppSettings.Set("RetryAttempts", retryAttempts);
            }
        }

        [Fact]
        public void CancelledTransferSendsNothing()
        {
            // With the flag set before the call, no progress event fires and curFile stays 0.
            Program.CancelTransfer = true;
            Program.FilesToSend = new[] { WriteFile("cancelled", new Random().NextBytes, 1000) };
            FileSend fileSend = new FileSend();
            int events = 0;
            fileSend.OnProgressChanged += (sender, e) => events++;

            fileSend.ProcessFilesToSend();

            Assert.Equal((0, 0), (events, fileSend.curFile));
        }

        private static (int Code, string Output) Run(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Console output is global, so it is swapped for a StringWriter and restored in the
            // finally even if Main throws.
            Console.SetOut(output);
            try
            {
                return (Program.Main(args), output.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        /// <summary>
        /// A file with a new name each run, so the stand-in's data folder never holds it already.
        /// </summary>
        private string WriteFile(string name, Action<byte[]> fill, int size)
        {
            byte[] bytes = new byte[size];
            // The fill may leave the bytes at zero, as the empty action does with size 0 to make
            // an empty file.
            fill(bytes);
            string path = Path.Combine(folder, name + "-" + Guid.NewGuid() + ".bin");
            File.WriteAllBytes(path, bytes);
            return path;
        }
    }
}

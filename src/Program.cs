using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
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
        public static IEnumerable<string> FilesToSend = new List<string>();
        public static bool CancelTransfer;
        public static AuthModel profile;
        public static string EmailAddress;
        public static bool ErrorTransfer;
        public static Exception Exception;
        /// <summary>
        /// Pass phrase of the encrypted settings in App.config.
        /// </summary>
        public static string EncryptionPassword = "lite-transfer-settings";

        private const string Usage = "Usage: Transfer <email> <pin> send FILE... | list | receive NAME [FOLDER] | profile";

        public static int Main(string[] args)
        {
            Serilog.Log.Logger = new Serilog.LoggerConfiguration().MinimumLevel.Debug().WriteTo.File("transfer.log").CreateLogger();
            try
            {
                Console.WriteLine(Usage);
                return 1;
            }
            finally
            {
                Serilog.Log.CloseAndFlush();
            }
        }
    }
}

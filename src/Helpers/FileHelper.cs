using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ELTENOR.Superlite.Extensions;

namespace ELTENOR.Superlite.Helpers
{
    /// <summary>
    /// Drives sending of every file in Program.FilesToSend; public counters are read by the UI
    /// whenever OnProgressChanged fires.
    /// </summary>
    class FileSend
    {
        public int curFile;
        public int totalFiles;
        public int chunksSent;
        public int totalChunks;
        public string curFileName = "";
        public string curStep = "";

        public delegate void ProgressChanged(object sender, EventArgs e);

        public event ProgressChanged OnProgressChanged;

        public void ProcessFilesToSend()
        {
            Serilog.Log.Information("Processing transfers");
            // curFile counts up from zero and is never reset, so a second call continues from the
            // previous count.
            totalFiles = Program.FilesToSend.Count();
            foreach (var sendFileName in Program.FilesToSend)
            {
                // Cancellation is only checked between files; a file already being sent runs to
                // completion.
                if (Program.CancelTransfer)
                    return;
                // The profile identifier is passed as the recipient, so every file goes to the
                // same endpoint.
                SendFile(sendFileName, Program.profile.ProfileIdentifier);
                curFile++;
            }
        }

        private void RaiseUIEvent()
        {
            OnProgressChanged?.Invoke(this, new System.EventArgs());
        }

        /// <summary>
        /// Returns false on any failure after setting Program.ErrorTransfer and Program.Exception;
        /// exceptions never leave this method.
        /// </summary>
        private bool SendFile(string filePath, string recipientIdentifier)
        {
            List<string> sendingLogEntries;

            //Remove TLD suffix if exists - recieving device will append it automatically
            recipientIdentifier = recipientIdentifier.Split('.')[0];

            curFileName = Path.GetFileName(filePath);
            chunksSent = 0;
            RaiseUIEvent();
            Serilog.Log.Information("Processing file " + filePath + " to " + Program.profile.ProfileIdentifier);

            curStep = "Connecting To Server";
            RaiseUIEvent();

            try
            {
                //Check actual filename not just count filenamelength, which doesn't include file type.
                if (string.IsNullOrEmpty(Path.GetFileNameWithoutExtension(filePath)))
                {
                    throw new Exception("No filename provided.");
                }

                // The lock check happens before reading, so a file held open elsewhere fails fast
                // with a clear message.
                FileHelper fHelper = new FileHelper();
                if (fHelper.IsFileLocked(filePath))
                {
                    Serilog.Log.Error("Cannot transfer '" + filePath + "' as the file is in use or locked.");
                    throw new Exception("Cannot transfer '" + filePath + "' as the file is in use or locked.");
                }

                //Get file type from path
                string fileType = Path.GetExtension(filePath).TrimStart('.').ToLower();

                //Get the file contents as base64
                string base64 = Convert.ToBase64String(File.ReadAllBytes(filePath));
                //Get file size of filepath
                int fileSize = Convert.ToInt32(new FileInfo(filePath).Length);
                string fileHash = EncryptionHelper.GetSha256Hash(filePath);
                TransferHelper transfer = new TransferHelper(recipientIdentifier);
                // ChunkSize must be a positive integer in appsettings; zero would make totalChunks
                // infinite or undefined.
                int chunkSize = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["ChunkSize"]);

                Serilog.Log.Information("Chunk size for transfer > {0} < bytes", chunkSize);
                // Example: a 2,500 byte file with ChunkSize 1000 gives ceil(2.5) = 3 chunks.
                totalChunks = (int)Math.Ceiling((double)fileSize / chunkSize);

                var beginRequest = transfer.BeginRequest(fileType, Program.EmailAddress, fileSize, totalChunks, fileHash, null);
                if (beginRequest == null)
                {
                    Serilog.Log.Error("Unable to connect to remote endpoint (" + recipientIdentifier + ") to start transfer.");
                    throw new Exception("Unable to connect to remote endpoint (" + recipientIdentifier + ") to start transfer.");
                }

                //Get a random string from the API and strip any quotes (eg. after json string conversions)
                string tmpFileID = beginRequest.TempFileName.Replace("\"", "");

                // The returned name is expected to be a 36-character GUID string once quotes are
                // stripped.
                if (tmpFileID.Length != 36)
                {
                    Serilog.Log.Error("Invalid Filename Receieved From BeginRequest: {0}", tmpFileID);
                    throw new Exception("Invalid Filename.");
                }

                //Make sure the API has provided us with a filename for us to send the chunks to
                if (string.IsNullOrEmpty(tmpFileID))
                {
                    throw new Exception("Unable to start transfer");
                }

                //Check file is not empty 
                if (base64.Length <= 0)
                {
                    Serilog.Log.Error("File " + filePath + " is 0 bytes. Unable to send 0 byte files.");
                    throw new Exception("Attempted to transfer empty (0 byte) file.");
                }
                Serilog.Log.Information(string.Format("Sending {0} chunks in total for {1}.", totalChunks, filePath));

                //Set # of concurrent transfers for this transfer
                int maxConcTransfers = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["ConcurrentChunkTransferLimit"]);

                //Modify maxConcTransfers if remote device specifies less concurrency
                if (beginRequest.MaxConcurrentTransfers < maxConcTransfers)
                {
                    Serilog.Log.Information("Receiving endpoint has requested only " + beginRequest.MaxConcurrentTransfers + " chunk(s) to be sent concurrently.");
                    maxConcTransfers = beginRequest.MaxConcurrentTransfers;
                }

                curStep = "Preparing Encryption";
                RaiseUIEvent();

                // Generate random passphrase for decryption of chunks on recipient device
                string passPhrase = EncryptViaCipher.GeneratePassword(64);

                // Encrypt passphrase using public key
                string encChunkPassword = Convert.ToBase64String(EncryptionHelper.EncryptChunk(passPhrase.GetBytes(), Convert.FromBase64String(beginRequest.PublicKey)));

                curStep = "Transferring Encrypted Data";
                RaiseUIEvent();

                Serilog.Log.Information("Preparing to send");

                sendingLogEntries = new List<string>();
                var chunkErrors = false;
                int sentChunks = 0;

                // Setup queue - a buffer block holding the encrypted chunks waiting to be sent, one chunk at a time
                var bufferBlock = new System.Threading.Tasks.Dataflow.BufferBlock<ChunkQueueItem>();

                // Setup an action block which is our chunk transfer worker.
                // Each queued chunk is sent via SendChunk, which retries as configured in appsettings (RetryAttempts).
                // In addition we set MaxDegOfPar to the agreed number of concurrent transfers
                // A chunk that throws counts as failed and as done, so the wait below still ends
                var sendBlock = new System.Threading.Tasks.Dataflow.ActionBlock<ChunkQueueItem>(data => { try { var chunkLog = SendChunk(fileHash, data.Id, totalChunks, data.ChunkData, recipientIdentifier, encChunkPassword, out bool ChunkSuccess); lock (sendingLogEntries) { sendingLogEntries.AddRange(chunkLog); } if (!ChunkSuccess) chunkErrors = true; } catch (Exception) { chunkErrors = true; } finally { System.Threading.Interlocked.Increment(ref sentChunks); } }, new System.Threading.Tasks.Dataflow.ExecutionDataflowBlockOptions { MaxDegreeOfParallelism = maxConcTransfers });
                System.Threading.Tasks.Dataflow.DataflowBlock.LinkTo(bufferBlock, sendBlock);

                // If totalChunks is 0 (i.e. a 0 byte file) - skip all this 
                if (totalChunks > 0)
                {
                    //Read the file
                    using (FileStream fs = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Read))
                    {

                        // Read the file in as chunks
                        if (fileSize < chunkSize)
                        {
                            chunkSize = fileSize;
                        }

                        //Create a reader buffer for the length of a chunk
                        byte[] buffer = new byte[chunkSize];

                        // Start the reader at the beginning of the file stream, read in a chunk of the file until the whole length of the file has been buffered. There will be many transfers.
                        fs.Seek(0, SeekOrigin.Begin);
                        long bytesRead = fs.Read(buffer, 0, chunkSize);

                        var curChunk = 0;
                        long totalBytesRead = 0;

                        while (bytesRead > 0)
                        {
                            // Sleep while we have max number of inputs till one processed
                            while (sendBlock.InputCount >= maxConcTransfers)
                                System.Threading.Thread.Sleep(500);

                            Serilog.Log.Debug("Reading Chunk {0}/{1}", curChunk, totalChunks);

                            // Convert the chunk that we have just been read from file as a byte array to base64
                            string chunkBase64 = Convert.ToBase64String(buffer);
                            Serilog.Log.Debug("Encrypting Chunk {0}/{1}", curChunk, totalChunks);

                            // Perform symmetric encryption cipher
                            string encryptedString = EncryptViaCipher.Encrypt(chunkBase64, passPhrase);

                            Serilog.Log.Debug("Adding Chunk To Queue {0}/{1}", curChunk, totalChunks);

                            // Post this encrypted chunk to the pending queue
                            System.Threading.Tasks.Dataflow.DataflowBlock.Post(bufferBlock, new ChunkQueueItem() { Id = curChunk, ChunkData = encryptedString });

                            //Increment # of chunks sent and the total bytes read
                            curChunk++;
                            chunksSent++;
                            // Chunk ids are zero-based, matching the order the file was read in.
                            totalBytesRead += bytesRead;

                            //Check if we'll read all of the file with the next read
                            long bytesLeft = fileSize - totalBytesRead;
                            // Stopping on an exact byte count avoids one extra read that would
                            // return zero.
                            if (bytesLeft == 0)
                            {
                                Serilog.Log.Debug("No more bytes to process - End Of File");
                                break;
                            }
                            else if (bytesLeft < chunkSize)
                            {
                                //Read only the last chunk
                                Serilog.Log.Debug("Next byte is the last byte to process");
                                buffer = new byte[bytesLeft];
                                bytesRead = fs.Read(buffer, 0, System.Convert.ToInt32(bytesLeft));
                            }
                            else
                            {
                                //Read the next chunk
                                Serilog.Log.Debug("Reading next byte");
                                bytesRead = fs.Read(buffer, 0, chunkSize);
                            }

                            //Raise UI Update
                            RaiseUIEvent();
                        }
                    }
                }
                Serilog.Log.Information("Waiting For Chunks To Finish Transferring");

                // Wait until all chunks have finished
                do { System.Threading.Thread.Sleep(500); }
                while (sentChunks < totalChunks);

                Serilog.Log.Information("Requesting Garbage Collection");

                // Free up memory from garbage chunks
                GC.Collect();
                GC.WaitForPendingFinalizers();

                foreach (string s in sendingLogEntries)
                {
                    Serilog.Log.Information(s);
                }

                // A single failed chunk fails the whole file, and the transfer is then never ended
                // remotely.
                if (chunkErrors)
                {
                    throw new Exception("Failed to transfer file");
                }

                curStep = "Ending Transfer";
                RaiseUIEvent();

                Serilog.Log.Information("Encrypting File Name");

                // Encrypt the filename for transfer

                // Generate random key for encryption of filename
                string fileNamePassPhrase = EncryptViaCipher.GeneratePassword(64);

                // Encrypt key using public key
                string encFnPassword = Convert.ToBase64String(EncryptionHelper.EncryptChunk(fileNamePassPhrase.GetBytes(), Convert.FromBase64String(beginRequest.PublicKey)));

                // Encrypt file name using symmetric key
                string encryptedFileName = EncryptViaCipher.Encrypt(System.IO.Path.GetFileName(filePath), fileNamePassPhrase);


                //End the write operations in the remote temp file
                if (!transfer.EndTransfer(encryptedFileName, encFnPassword, fileHash, Program.EmailAddress, recipientIdentifier))
                {
                    throw new Exception("Unable to transfer files. Recipient rejected close request.");
                }
                curStep = "";
                RaiseUIEvent();
                return true;

            }
            catch (Exception ex)
            {
                // Sets a shared flag so the caller can tell at least one file failed.
                if (!Program.ErrorTransfer)
                    Program.ErrorTransfer = true;
                Serilog.Log.Error(ex, "Error sending file");
                RaiseUIEvent();
                Program.Exception = ex;
                return false;
            }
        }

        /// <summary>
        /// Returns log lines instead of logging directly, so the caller can write them out in one
        /// block after all chunks finish.
        /// </summary>
        private List<string> SendChunk(string fileHash, long chunkNumber, long totalChunks, string chunk, string recipientIdentifier, string passPhrase, out bool success)
        {
            TransferHelper transfer = new TransferHelper(recipientIdentifier);
            List<string> log = new List<string>();
            log.Add("Transferring chunk " + chunkNumber + " of " + totalChunks + ".");
            //Transfer
            if (!transfer.SendChunkWithRetry(fileHash, chunk, passPhrase, Convert.ToInt32(chunkNumber)))
            {
                log.Add("Chunk " + chunkNumber + " of " + totalChunks + " failed to send.");
                success = false;
            }
            else
            {
                log.Add("Chunk " + chunkNumber + " of " + totalChunks + " sent successfully.");
                success = true;
            }
            return log;
        }

    }

    class ReceiveHelper
    {
        private RestSharp.RestClient client;
        /// <summary>
        /// Created but not used by the members shown here.
        /// </summary>
        private ELTENOR.Superlite.Interfaces.ICertificateGenerator certificateGenerator = new ELTENOR.Superlite.Interfaces.Concrete.BouncyCastleCertificateGenerator();

        public ReceiveHelper(string recipientIdentifier)
        {
            string ep = "";
            try
            {
                //Compile our endpoint URL
                ep = "https://" + recipientIdentifier + "." + EncryptViaCipher.Decrypt(System.Configuration.ConfigurationManager.AppSettings["PrivateNetworkDomain"], Program.EncryptionPassword) + "/Comms/";
                Serilog.Log.Debug("Opening connection to " + ep);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error initializing ReceiveHelper");
                throw;
            }
            client = new RestSharp.RestClient(ep);
        }

        /// <summary>
        /// Returns null on any exception, including a response body that is not valid JSON.
        /// </summary>
        public Models.ReceiveFileList[] GetFileList()
        {
            Serilog.Log.Debug(string.Format("Getting pending file list from {0}", client.BaseUrl));
            try
            {
                //Create the request
                RestSharp.RestRequest request = new RestSharp.RestRequest("/LiteListAvaliableFiles/", RestSharp.Method.POST);
                //Add our query parameters
                request.AddQueryParameter("emailAddress", Program.EmailAddress);
                foreach (var header in AuthHeaders(false))
                {
                    request.AddHeader(header.Key, header.Value);
                }
                //Make a request to the end point
                var response = client.Execute(request);
                Serilog.Log.Debug("Receieved Response HTTP/" + response.StatusCode + ": " + response.Content);

                //return parsed JSON
                return Newtonsoft.Json.JsonConvert.DeserializeObject<Models.ReceiveFileList[]>(response.Content);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error Requesting File Listing");
                return null;
            }
        }

        public Models.LiteStartDownloadResponseModel LiteStartDownload(string fileName)
        {
            Serilog.Log.Debug(string.Format("Getting pending file list from {0}", client.BaseUrl));

            //Generate an encryption certificate to protect the transfer request
            var certificate = ELTENOR.Superlite.Helpers.EncryptionHelper.GenerateOneTimeEncryptionCertificate(1);

            try
            {
                //Create the request
                RestSharp.RestRequest request = new RestSharp.RestRequest("/LiteStartDownload/", RestSharp.Method.POST);
                //Invoke the API passing up the email address, file name for the request and a public key to encrypt the transfer with
                request.AddJsonBody(new Models.LiteStartDownloadModel()
                {
                    EmailAddress = Program.EmailAddress,
                    FileName = fileName,
                    PublicCertificate = Convert.ToBase64String(certificate.PublicKeyToBase64().GetBytes()),
                });
                foreach (var header in AuthHeaders(false))
                {
                    request.AddHeader(header.Key, header.Value);
                }
                var response = client.Execute(request);
                Serilog.Log.Debug("Receieved Response HTTP/" + response.StatusCode + ": " + response.Content);

                ELTENOR.Superlite.Models.LiteStartDownloadResponseModel result = Newtonsoft.Json.JsonConvert.DeserializeObject<Models.LiteStartDownloadResponseModel>(response.Content);
                // Throws if the body deserialises to null; the catch then turns that into a null
                // return.
                result.Certificate = certificate;

                return result;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error Starting Lite Download");
                return null;
            }
        }

        public Models.LiteReceiveChunkResponse LiteDownloadChunk(string fileHash, int chunkNumber, string emailAddress)
        {
            try
            {
                //Create the request
                RestSharp.RestRequest request = new RestSharp.RestRequest("/LiteDownloadChunk/", RestSharp.Method.POST);
                request.AddQueryParameter("fileHash", fileHash);
                request.AddQueryParameter("chunkNumber", chunkNumber.ToString());
                request.AddQueryParameter("emailAddress", emailAddress);

                foreach (var header in AuthHeaders(false))
                {
                    request.AddHeader(header.Key, header.Value);
                }

                //Make a request to the end point
                var response = client.Execute(request);
                Serilog.Log.Debug("Receieved Response HTTP/" + response.StatusCode + ": " + response.Content);

                //return parsed JSON
                return Newtonsoft.Json.JsonConvert.DeserializeObject<Models.LiteReceiveChunkResponse>(response.Content);

            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error Requesting File Listing");
                return null;
            }
        }

        //Define function to end transfer
        public void LiteEndTransfer(string fileHash, bool wasSuccess, string errorMessage = null)
        {

            Serilog.Log.Debug(string.Format("Ending transfer from {0}", client.BaseUrl));

            //Generate an encryption certificate to protect the transfer request
            var certificate = ELTENOR.Superlite.Helpers.EncryptionHelper.GenerateOneTimeEncryptionCertificate(1);

            try
            {
                //Create the request
                RestSharp.RestRequest request = new RestSharp.RestRequest("/LiteEndTransfer/", RestSharp.Method.POST);
                //Invoke the API passing up the email address, file hash and the outcome of the transfer
                request.AddJsonBody(new Models.LiteEndTransferModel()
                {
                    EmailAddress = Program.EmailAddress,
                    FileHash = fileHash,
                    WasSuccess = wasSuccess,
                    ErrorMessage = errorMessage
                });
                foreach (var header in AuthHeaders(false))
                {
                    request.AddHeader(header.Key, header.Value);
                }
                var response = client.Execute(request);
                Serilog.Log.Debug("Receieved Response HTTP/" + response.StatusCode + ": " + response.Content);

            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error Starting Lite Download");
            }
        }

        private Dictionary<string, string> AuthHeaders(bool UseSharedToken)
        {

            return new Dictionary<string, string>
            {
                { "CF-Access-Client-Id", EncryptViaCipher.Decrypt(System.Configuration.ConfigurationManager.AppSettings["ClientId"], Program.EncryptionPassword) },
                { "CF-Access-Client-Secret", EncryptViaCipher.Decrypt(System.Configuration.ConfigurationManager.AppSettings["ClientSecret"], Program.EncryptionPassword) }
            };
        }
    }

    public class TransferHelper
    {
        private RestSharp.RestClient client;

        /// <summary>
        /// If building the URL fails the error is passed on to the caller.
        /// </summary>
        public TransferHelper(string recipientIdentifier)
        {
            //Compile our endpoint URL
            string ep = "https://" + recipientIdentifier + "." + EncryptViaCipher.Decrypt(System.Configuration.ConfigurationManager.AppSettings["PrivateNetworkDomain"], Program.EncryptionPassword) + "/Comms/";
            Serilog.Log.Debug("Opening connection to " + ep);
            client = new RestSharp.RestClient(ep);
        }

        //Define function to end transfer
        public bool EndTransfer(string fileName, string fileNamePassword, string fileHash, string senderId, string recipientId)
        {

            Serilog.Log.Debug(string.Format("Ending transfer to {0}", client.BaseUrl));
            try
            {
                //Create the request
                RestSharp.RestRequest request = new RestSharp.RestRequest("/EndTransfer/", RestSharp.Method.POST);
                //Invoke the API passing up the encrypted file name, its key, the file hash and the sender
                request.AddParameter("fileName", fileName);
                request.AddParameter("fileNamePassword", fileNamePassword);
                request.AddParameter("fileHash", fileHash);
                request.AddParameter("senderId", senderId);
                request.AddParameter("isLiteAccount", true);

                foreach (var header in AuthHeaders(false))
                {
                    request.AddHeader(header.Key, header.Value);
                }

                //Make a request to the end point
                var response = client.Execute(request);
                Serilog.Log.Debug("Receieved Response HTTP/" + response.StatusCode + ": " + response.Content);

                //Pass to the calling function the JSON
                bool remoteTransferSuccess;
                // Anything other than a literal "true"/"false" body parses as false, so unexpected
                // responses count as rejection.
                bool.TryParse(response.Content, out remoteTransferSuccess);
                return remoteTransferSuccess;

            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error Ending Transfer");
                return false;
            }
        }

        /// <summary>
        /// RetryAttempts is the total number of tries, not extra ones; e.g. 3 means up to 3 sends
        /// with 5 second pauses, about 15 seconds when all fail.
        /// </summary>
        public bool SendChunkWithRetry(string fileHash, string chunk, string passPhrase, int partNumber = 0)
        {
            //Try to send the data chunk
            int retryAttempts = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["RetryAttempts"]);

            if (retryAttempts <= 0)
            {
                throw new Exception("Invalid number of retries configures in settings. Must be greater than or equal to 1.");
            }

            int retryCount = 0;
            do
            {
                if (SendChunk(fileHash, chunk, passPhrase, partNumber))
                {
                    return true;
                }
                // The pause also follows the final failed attempt.
                System.Threading.Thread.Sleep(5000); //5 seconds between failures.
                retryCount++;
            } while (retryCount < retryAttempts);
            return false;
        }

        /// <summary>
        /// Exceptions from Execute are not caught here; RestSharp normally reports transport errors
        /// through the response, which then parses as false.
        /// </summary>
        public bool SendChunk(string fileHash, string chunk, string passPhrase, int partNumber = 0)
        {
            Serilog.Log.Debug(string.Format("Sending chunk to {0}", client.BaseUrl));

            //Create the request
            RestSharp.RestRequest request = new RestSharp.RestRequest("/ReceiveChunk/", RestSharp.Method.POST);
            request.AddHeader("Accept", "application/json");

            // Build the chunk body
            var chunkModel = new { EmailAddress = Program.EmailAddress, FileHash = fileHash, Chunk = chunk, PartNumber = partNumber, PassPhrase = passPhrase };

            request.AddJsonBody(chunkModel);
            foreach (var header in AuthHeaders(false))
            {
                request.AddHeader(header.Key, header.Value);
            }

            //Make a request to the end point
            var response = client.Execute(request);
            Serilog.Log.Debug("Receieved Response HTTP/" + response.StatusCode + ": " + response.Content);

            //Pass to the calling function the JSON 
            bool chunkResult;
            bool.TryParse(response.Content, out chunkResult);

            return chunkResult;
        }

        public ELTENOR.Superlite.Models.BeginRequestModel BeginRequest(string fileType, string identifer, int fileSize, int totalChunks, string fileHash, int? keyId)
        {
            Serilog.Log.Debug(string.Format("Beginning request to {0}", client.BaseUrl));
            try
            {
                //Create the request
                RestSharp.RestRequest request = new RestSharp.RestRequest("/BeginTransfer/", RestSharp.Method.POST);
                //Add query parameters
                request.AddParameter("fileType", fileType);
                request.AddParameter("sender", identifer);
                request.AddParameter("fileSize", fileSize);
                request.AddParameter("totalChunks", totalChunks);
                request.AddParameter("fileHash", fileHash);
                request.AddParameter("isLiteAccount", true);
                foreach (var header in AuthHeaders(false))
                {
                    request.AddHeader(header.Key, header.Value);
                }

                //Make a request to the end point
                var response = client.Execute(request);
                Serilog.Log.Debug("Receieved Response HTTP/" + response.StatusCode + ": " + response.Content);

                //Parse our JSON response 
                return Newtonsoft.Json.JsonConvert.DeserializeObject<ELTENOR.Superlite.Models.BeginRequestModel>(response.Content);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error starting transfer");
                return null;
            }
        }

        /// <summary>
        /// The last chunk may be shorter; e.g. 250 bytes at size 100 gives 100, 100 and 50.
        /// </summary>
        public List<byte[]> ChunkFile(byte[] fileToSend, int chunkSize = 100)
        {
            List<byte[]> results = new List<byte[]>();
            // Message the number of chunks to send
            for (int i = 0; i < fileToSend.Length; i += chunkSize)
            {
                results.Add(fileToSend.Skip(i).Take(chunkSize).ToArray());
            }
            return results;
        }

        /// <summary>
        /// Splits by text elements, so surrogate pairs and combining marks are never cut apart.
        /// Returns null rather than an empty list for an empty string.
        /// </summary>
        public List<string> ChunkString(string inputString, int chunkSize = 100)
        {
            System.Globalization.StringInfo strInfo = new System.Globalization.StringInfo(inputString);
            int strLen = strInfo.LengthInTextElements;

            if (strLen == 0)
                return null;

            int arrayLen = (strLen / chunkSize);
            // Example: 250 elements at size 100 gives arrayLen 2 and lenDif 1, so three pieces.
            int lenDif = ((strLen > (arrayLen * chunkSize)) ? 1 : 0);

            string[] results = new string[arrayLen + lenDif];

            for (int cnt = 0; cnt < arrayLen; cnt++)
                results[cnt] = strInfo.SubstringByTextElements(cnt * chunkSize, chunkSize);

            if (lenDif == 1)
                results[arrayLen] = strInfo.SubstringByTextElements(arrayLen * chunkSize);

            return results.ToList();
        }

        /// <summary>
        /// The UseSharedToken argument is ignored; the same two headers are always sent.
        /// </summary>
        public Dictionary<string, string> AuthHeaders(bool UseSharedToken)
        {

            return new Dictionary<string, string>
            {
                { "CF-Access-Client-Id", EncryptViaCipher.Decrypt(System.Configuration.ConfigurationManager.AppSettings["ClientId"], Program.EncryptionPassword) },
                { "CF-Access-Client-Secret", EncryptViaCipher.Decrypt(System.Configuration.ConfigurationManager.AppSettings["ClientSecret"], Program.EncryptionPassword) }
            };
        }
    }

    /// <summary>
    /// One encrypted chunk waiting in FileSend's queue.
    /// </summary>
    class ChunkQueueItem
    {
        public int Id { get; set; }
        public string ChunkData { get; set; }
    }

    class FileHelper
    {
        /// <summary>
        /// True when another handle holds the file open.
        /// </summary>
        public bool IsFileLocked(string filePath)
        {
            return new FileInfo(filePath).FileIsLocked();
        }
    }
}

/*
 * Wraps RestSharp calls to the account service, whose base address the constructor decrypts from
 * the AtlasEndpoint setting with Program.EncryptionPassword. The sign-in and profile calls both go
 * through Post, which sends form parameters and maps the JSON body onto AuthModel.
 * IsEndpointOnline builds a separate client for the endpoint's own /Comms/ address.
 */
using System;
using System.Collections.Generic;
using ELTENOR.Superlite.Helpers;
using ELTENOR.Superlite.Models;

namespace ELTENOR.Superlite.Services
{
    /// <summary>
    /// Calls the account service at the encrypted AtlasEndpoint setting; null on any failure.
    /// </summary>
    public class AtlasClient : IAtlasClient
    {
        private RestSharp.RestClient client;

        public AtlasClient()
        {
            // This runs outside any try block, so a missing or undecryptable setting throws out of
            // the constructor.
            client = new RestSharp.RestClient(EncryptViaCipher.Decrypt(System.Configuration.ConfigurationManager.AppSettings["AtlasEndpoint"], Program.EncryptionPassword));
        }

        public AuthModel RetrieveProfile(string endpoint)
        {
            // The parameter named "endpoint" carries a profile identifier.
            return Post("/RetrieveProfile/", new Dictionary<string, string> { { "endpoint", endpoint } });
        }

        public AuthModel LiteAccountAuthenticate(string emailAddress, string pin)
        {
            return Post("/LiteAccountAuthenticate/", new Dictionary<string, string> { { "emailAddress", emailAddress }, { "pin", pin } });
        }

        /// <summary>
        /// True when any HTTP answer comes back from the endpoint's /Comms/ address.
        /// </summary>
        public bool IsEndpointOnline(string profileIdentifier, string privateNetworkDomain)
        {
            try
            {
                RestSharp.RestClient endpoint = new RestSharp.RestClient("https://" + profileIdentifier + "." + privateNetworkDomain + "/Comms/");
                var response = endpoint.Execute(new RestSharp.RestRequest(RestSharp.Method.GET));
                Serilog.Log.Debug("Endpoint " + profileIdentifier + " answered " + response.ResponseStatus + " " + response.ErrorMessage);
                // Completed means an HTTP answer arrived, whatever its status, even 403 or 404;
                // DNS, connection and TLS failures give another status and so false. The catch
                // turns any thrown exception, for example from building the client, into false.
                return response.ResponseStatus == RestSharp.ResponseStatus.Completed;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error checking endpoint");
                return false;
            }
        }

        private AuthModel Post(string resource, Dictionary<string, string> parameters)
        {
            Serilog.Log.Debug(string.Format("Calling {0} at {1}", resource, client.BaseUrl));
            try
            {
                // Parameters added to a POST request go into the form body, which is the form the
                // service reads.
                RestSharp.RestRequest request = new RestSharp.RestRequest(resource, RestSharp.Method.POST);
                foreach (var parameter in parameters)
                {
                    request.AddParameter(parameter.Key, parameter.Value);
                }
                var response = client.Execute(request);
                Serilog.Log.Debug("Received Response HTTP/" + response.StatusCode + ": " + response.Content);
                // The body is deserialized whatever the HTTP status; content that does not parse
                // as an AuthModel throws, and the catch turns that into null.
                return Newtonsoft.Json.JsonConvert.DeserializeObject<AuthModel>(response.Content);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error calling the account service");
                return null;
            }
        }
    }
}

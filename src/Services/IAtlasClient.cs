/*
 * Declares calls to fetch a profile, authenticate a lite account by email and PIN, and check
 * endpoint reachability.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using ELTENOR.Superlite.Models;

namespace ELTENOR.Superlite.Services
{
    public interface IAtlasClient
    {
        AuthModel RetrieveProfile(string endpoint);
        AuthModel LiteAccountAuthenticate(string emailAddress, string pin);
        bool IsEndpointOnline(string profileIdentifier, string privateNetworkDomain);

    }
}

/*
 * Holds the client claims read from a token payload, mapped from the sub, sub_name, scope, aud and
 * exp keys, with a completeness check and a reset.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ElraRa.ObusToken
{
    public class ObusTokenV2ClientData
    {

        [JsonProperty("sub")]
        public string ClientId { get; set; }
        [JsonProperty("sub_name")]
        public string ClientName { get; set; }
        [JsonProperty("scope")]
        public List<string> Scopes { get; set; } = new List<string>();
        [JsonProperty("aud")]
        public List<string> Audiences { get; set; } = new List<string>();
        [JsonProperty("exp")]
        public int TokenExpirationInMinutes { get; set; }

        /// <summary>
        /// Returns true only when all four references are non-null, both strings contain a
        /// non-blank character, each list has an entry and exp is at least 1. The null tests come
        /// first, so Trim and Count cannot fail.
        /// </summary>
        public bool DataOk()
        {
            if( !(ClientId != null && ClientName != null && Scopes != null && Audiences != null) ) return false;
            else if ( !( ClientId.Trim().Length >= 1 && ClientName.Trim().Length >= 1 && Scopes.Count >= 1 && Audiences.Count >= 1 ) || TokenExpirationInMinutes < 1 ) return false;
            else return true;
        }

        /// <summary>
        /// Empties the existing lists in place instead of replacing them.
        /// </summary>
        public void ClearAll()
        {
            ClientId = "";
            ClientName = "";
            Scopes.Clear();
            Audiences.Clear();
            TokenExpirationInMinutes = 0;
        }
    }
}

/*
 * Carries one accepted domain between JSON payloads and the portal and inherits StatusModel's
 * members. Three properties take lower-camel JSON names through Newtonsoft attributes, and the
 * rest keep their C# names.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ADSelfServicePortal.Models
{
    public class AcceptedDomains : StatusModel
    {
        public int Id { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string DomainName { get; set; }

        [JsonProperty(PropertyName = "isDefault")]
        public bool IsDefault { get; set; }

        [JsonProperty(PropertyName = "supportedServices")]
        public List<string> ServiceSupported { get; set; }

        public string DomainsList { get; set; }

        public bool IncludeDomain { get; set; }

        public DateTime DateAdded { get; set; }

        public int DomainControllerId { get; set; }
            /// <summary>
            /// This alias of DomainName reads and writes the same value. Having no JsonProperty, it
            /// serializes as a separate Domain key alongside name.
            /// </summary>
            public string Domain { get => DomainName; set => DomainName = value; }
}
}

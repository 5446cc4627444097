/*
 * Keeps a registry of known products by Guid and maps product ids to agent types and back. Init
 * must run first: it creates each product, and each constructor registers itself in a shared
 * dictionary. Until Init runs, the static fields are null and the dictionary is empty. In that
 * state GetAgentType returns its default, and GetProductId throws on the null RemoteAdministrator
 * field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Diagnostics
{
    public class ProductInfo
    {
        public static ProductInfo EndpointAntivirus;
        public static ProductInfo EndpointSecurity;
        public static ProductInfo RemoteAdministrator;
        public static ProductInfo EndpointMobileSecurity;
        public static ProductInfo EndpointAgent;
        public static ProductInfo CyberSecurityKiosk;
        public static ProductInfo LogServer;    

        /// <summary>
        /// Shared by all instances and filled only by the constructor.
        /// </summary>
        private static readonly Dictionary<Guid, ProductInfo> _products = 
            new Dictionary<Guid, ProductInfo>();

        public Guid Id { get; }
        public string Name { get; }

        private ProductInfo(string id, string name)
        {
            Id = Guid.Parse(id);
            Name = name;

            // The first product registered for an Id stays; calling Init again replaces the static
            // fields but not the dictionary entries.
            if (!_products.ContainsKey(Id)) 
                _products.Add(Id, this);
        }

        public static void Init()
        {
            EndpointAntivirus = new ProductInfo("73946e2c-c4a6-433f-bb95-d9a636938b0e", "LansaRa Endpoint Antivirus");
            EndpointSecurity = new ProductInfo("91967d6d-de01-41c3-8135-74f4a27624f9", "LansaRa Endpoint Security");
            RemoteAdministrator = new ProductInfo("a523ad22-11e8-418f-805b-188eab30aac0", "LansaRa Security Center");
            EndpointMobileSecurity = new ProductInfo("599470e4-0c97-4f7c-9a75-73045b9c8a6d", "LansaRa Endpoint Mobile Security");
            EndpointAgent = new ProductInfo("e2970c9f-45d8-450b-b156-7893009c2f59", "LansaRa Endpoint Agent");
            CyberSecurityKiosk = new ProductInfo("6c3a7ed6-b601-4a8c-858d-4f68dc6f83bd", "LansaRa Cyber Security Kiosk");
            LogServer = new ProductInfo("cdb1bb04-853f-4862-8868-27d40821df04", "LansaRa Log Server");            
        }

        public static ProductInfo FindById(Guid id)
        {
            if (_products.TryGetValue(id, out var product))
                return product;

            return null;
        }

        public static ProductInfo FindByName(string name)
        {
            // Uses an exact, case-sensitive match and returns null when no product has that name.
            return _products.Values.FirstOrDefault(x => x.Name == name);
        }

        public static AgentType GetAgentType(string productId) 
        {
            // A null or empty id maps to Guid.Empty, which none of the products created in Init
            // uses, so the default below is returned. Text that is not a Guid makes Guid.Parse
            // throw FormatException.
            var prodId = string.IsNullOrEmpty(productId) ? Guid.Empty : Guid.Parse(productId);
            if (_products.TryGetValue(prodId, out var product)) 
            {
                // Matching compares the registered product's Name; the RemoteAdministrator,
                // LogServer and EndpointAntivirus ids, and unknown ids, all fall through to
                // EndpointAntivirus.
                if (product.Name == EndpointSecurity.Name) return AgentType.EndpointSecurity;
                if (product.Name == EndpointMobileSecurity.Name) return AgentType.AndroidAntivirus;
                if (product.Name == EndpointAgent.Name) return AgentType.Agent;
                if (product.Name == CyberSecurityKiosk.Name) return AgentType.Kiosk;
            }

            return AgentType.EndpointAntivirus;
        }

        public static List<Guid> GetProductId(AgentType agentType) 
        {
            // The RemoteAdministrator id always comes first; one more id is added for
            // EndpointSecurity, AndroidAntivirus and Kiosk, so Agent and EndpointAntivirus yield a
            // one-item list.
            var result = new List<Guid> { RemoteAdministrator.Id };

            if (agentType == AgentType.EndpointSecurity)
                result.Add(EndpointSecurity.Id);
            else if (agentType == AgentType.AndroidAntivirus)
                result.Add(EndpointMobileSecurity.Id);
            else if (agentType == AgentType.Kiosk)
                result.Add(CyberSecurityKiosk.Id);                        
           
            return result;
        }
    }
}

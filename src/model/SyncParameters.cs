/*
 * Message holding a stereotype, tag name and value, object ID, routing key, queue name, product
 * name and source/target stereotype pairs in PortRules.
 */
using System.Collections.Generic;

namespace SyncDB.model
{
    public class SyncParameters : Message
    {
        public class PortRule
        {
            public string StereotypeSource { get; set; }
            public string StereotypeTarget { get; set; }
        }
        public string Stereotype { get; set; }
        public string TagName { get; set; }
        public string TagValue { get; set; }
        public string RoutingKey { get; set; }
        public int ObjectID { get; set; }
        public string QueueName { get; set; }
        public string ProductName { get; set; }
        public List<PortRule> PortRules { get; set; }
    }
}

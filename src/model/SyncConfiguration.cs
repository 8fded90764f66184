/*
 * Message carrying one element's Guid, ObjectID, stereotype and tag values by name, plus lists of
 * attribute and tag-value connections; MessageType comes from Message.
 */
using System.Collections.Generic;

namespace SyncDB.model
{

    public class SyncConfiguration : Message
    {
        /// <summary>
        /// Pairs a Source port with a Target port, each holding its own name, identifiers,
        /// stereotype and tag values.
        /// </summary>
        public class Connection
        {
            public Port Source { get; set; }
            public Port Target { get; set; }
        }

        public class Port
        {
            public string Name { get; set; }
            public string Guid { get; set; }
            public int ObjectID { get; set; }
            public string Stereotype { get; set; }
            public Dictionary<string, string> TagValues { get; set; }
        }

        public string Guid { get; set; }
        public int ObjectID { get; set; }
        public string Stereotype { get; set; }
        public Dictionary<string, string> TagValues { get; set; }
        public List<Connection> AttributeConnections { get; set; }
        public List<Connection> TagValueConnections { get; set; }
    }
}

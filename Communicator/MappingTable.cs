using System.Collections.Generic;
using System.Xml.XPath;

namespace TalbeNia.Communicator
{
    /// <summary>
    /// The rule file's MappingTable section: named maps of Item Key to text, used by the HashMap
    /// operation.
    /// </summary>
    internal class MappingTable
    {
        private Dictionary<string, Dictionary<string, string>> _maps = new Dictionary<string, Dictionary<string, string>>();

        public MappingTable(XPathNodeIterator mappingTables)
        {
            foreach (XPathNavigator table in mappingTables)
            {
                foreach (XPathNavigator map in table.Select("ns:Map", ProtocolParser.NamespaceManager))
                {
                    Dictionary<string, string> items = new Dictionary<string, string>();

                    foreach (XPathNavigator item in map.Select("ns:Item", ProtocolParser.NamespaceManager))
                    {
                        items[item.GetAttribute("Key", "")] = item.Value;
                    }

                    _maps[map.GetAttribute("Name", "")] = items;
                }
            }
        }

        /// <summary>
        /// null where the map or its key is missing
        /// </summary>
        public string GetValue(string mapName, string key)
        {
            Dictionary<string, string> map;
            string value;

            if (_maps.TryGetValue(mapName, out map) && map.TryGetValue(key, out value))
            {
                return value;
            }

            return null;
        }
    }
}

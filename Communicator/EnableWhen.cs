using System.Xml.XPath;

namespace TalbeNia.Communicator
{
    /// <summary>
    /// A Value's EnableWhen conditions: each names a rule variable and the value it must hold.
    /// </summary>
    internal static class EnableWhen
    {
        /// <summary>
        /// True where every condition holds. A local variable is read per sender address, with its
        /// declared value until the sender assigns it; a global one is read as it is.
        /// </summary>
        public static bool Parse(int senderAddress, XPathNavigator value)
        {
            foreach (XPathNavigator condition in value.Select("ns:EnableWhen", ProtocolParser.NamespaceManager))
            {
                string identifier = condition.GetAttribute("Identifier", "");
                VariableContent content = Variables.GetContent(identifier);

                if (content != null && !content.IsGlobal)
                {
                    content = Variables.GetContent(identifier, senderAddress) ?? content;
                }

                if (content == null || content.Data != condition.GetAttribute("Value", ""))
                {
                    return false;
                }
            }

            return true;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using TalbeNia.Shared;
using System.Xml.XPath;
using System.Collections;

namespace TalbeNia.Communicator
{
    /// <summary>
    /// Variable Content
    /// </summary>
    public class VariableContent
    {
        /// <summary>
        /// Variable Type : Numeric...
        /// </summary>
        public string Type;
        /// <summary>
        /// Variable Value
        /// </summary>
        public string Data;
        /// <summary>
        /// Variable Scope - "local", "global" 
        /// If True : Whole Airnet Bus Device
        /// If Fasle : Each device
        /// </summary>
        public bool IsGlobal;
    }

    /// <summary>
    /// This class manage variable table. It regulates
    /// </summary>
    class Variables
    {
        /// <summary>
        /// Variable Table 
        /// </summary>
        static Dictionary<string, VariableContent> _variableTable = new Dictionary<string, VariableContent>();

        /// <summary>
        /// Get Content by Identifier and SA
        /// </summary>
        /// <param name="identifier">Variable Identifier</param>
        /// <param name="address">Source Address</param>
        /// <returns>Variable Content</returns>
        public static VariableContent GetContent(string identifier, int address)
        {
            // Per-device values are stored under "address:identifier", so SA 3 and identifier
            // "Temp" look up "3:Temp".
            VariableContent result;
            string localIdentifier = MakeLocalIdentifier(identifier, address);

            if (_variableTable.TryGetValue(localIdentifier, out result))
            {
                return result;
            }
            else
                return null;
        }

        /// <summary>
        /// Get Content by Identifier
        /// </summary>
        /// <param name="identifier">Variable Identifier</param>
        /// <returns>Variable Content</returns>
        public static VariableContent GetContent(string identifier)
        {
            // Looks up the plain identifier, which holds the declared entry or, for global
            // variables, the shared value.
            VariableContent result;

            if (_variableTable.TryGetValue(identifier, out result))
            {
                return result;
            }
            else
                return null;
        }

        /// <summary>
        /// Assign variables from xml protocol
        /// </summary>
        /// <param name="xPathNodeIterator"></param>
        internal static void ParseRule(XPathNodeIterator xPathNodeIterator)
        {
            // The table is cleared before the iterator is checked, so an empty rule leaves no
            // variables at all.
            _variableTable.Clear();

            if (!xPathNodeIterator.MoveNext())
            {
                return;
            }

            XPathNavigator nav = xPathNodeIterator.Current;
            XPathNodeIterator inputs = nav.Select("child::ns:Variable", ProtocolParser.NamespaceManager);

            string identifier;
            VariableContent content;

            foreach(XPathNavigator input in inputs)
            {     
                // Add throws on a duplicate Identifier, so each Variable element must have a
                // distinct one.
                identifier = input.GetAttribute("Identifier", "");

                content = new VariableContent();
                content.Type = input.GetAttribute("Type", "");
                // IsGlobal must read "true" or "false" (any case); a missing or other value makes
                // Convert.ToBoolean throw.
                content.IsGlobal = Convert.ToBoolean( input.GetAttribute("IsGlobal", "") );
                content.Data = input.Value;
                
                _variableTable.Add(identifier, content);
            }
        }

        /// <summary>
        /// Parse the received data fields to a content variable. 
        /// </summary>
        /// <param name="e">Packet Received Event Args</param>
        /// <param name="reversedByte">Reversed bytes</param>
        internal static void ParseData(PacketReceivedEventArgs e, byte[] reversedByte, string deviceType, XPathNodeIterator variableAssigns )
        {
            // Each assignment reads bits BitStart to BitEnd from the reversed bytes and writes
            // them into its variable.
            int bitStart, bitEnd;
            BitArray bits;
            string identifier; 
            VariableContent globalVariable;
            string localIdentifier;
            VariableContent localVariable;

            foreach ( XPathNavigator variableAssign in variableAssigns )
            {
                // short.Parse throws if BitStart or BitEnd is missing or not a number, which stops
                // the rest of the packet.
                bitStart = short.Parse(variableAssign.GetAttribute("BitStart", ""));
                bitEnd = short.Parse(variableAssign.GetAttribute("BitEnd", ""));
                bits = ProtocolParser.ExtractBits(bitStart, bitEnd, reversedByte);

                identifier = variableAssign.GetAttribute("Identifier", "");

                // Unknown identifiers are logged and skipped so one bad assignment does not stop
                // the others.
                if (!_variableTable.TryGetValue(identifier, out globalVariable))  // if not exist global table
                {
                    SystemLogger.WriteLine("Undefined variable is used. Identifier : " + identifier, false);
                    continue;
                }

                // A global variable keeps one value for the whole bus, so the last sender to write
                // it wins.
                if (globalVariable.IsGlobal)                 // if global variable
                {
                    UpdateValue(globalVariable, bits);
                }
                else                                         // if local variable
                {
                    // A local variable gets its own entry per sender address, made on first use
                    // with the declared type.
                    localIdentifier = MakeLocalIdentifier(identifier, e.SenderAddress);

                    if (!_variableTable.TryGetValue(localIdentifier, out localVariable))
                    {
                        localVariable = new VariableContent();
                        localVariable.IsGlobal = false;
                        localVariable.Type = globalVariable.Type;
                        _variableTable.Add(localIdentifier, localVariable);
                    }

                    UpdateValue(localVariable, bits);
                }
            }
        }

        /// <summary>
        /// Make Local Identifier in Variable Table 
        /// </summary>
        /// <param name="identifier">Variable Identifier</param>
        /// <param name="senderAddress">Source Address</param>
        /// <returns>Local Identifier</returns>
        static private string MakeLocalIdentifier(string identifier, int senderAddress)
        {
            // Address 12 and identifier "Mode" give "12:Mode"; the colon keeps this apart from
            // declared identifiers.
            return senderAddress.ToString() + ":" + identifier;
        }

        /// <summary>
        /// Update Variable Content Value
        /// </summary>
        /// <param name="variable"></param>
        /// <param name="bits"></param>
        static void UpdateValue(VariableContent variable, BitArray bits)
        {
            // Only NUMERIC is decoded; other types keep their current Data unchanged.
            switch (variable.Type.ToUpper())
            {
                case "NUMERIC":
                    variable.Data = ProtocolParser.ConvertToNumeric(bits).ToString();
                    break;
            }
        }
    }
}

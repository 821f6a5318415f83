/*
 * Decodes RS485 packets using an XML protocol description. Initialize reads that description, as
 * plain XML or after AES decryption, validates it against a schema, and fills lookup tables keyed
 * by device category and mode. It also subscribes to the tokenizer, so Initialize must run before
 * any packets arrive. For each packet, the sender address picks a category, and each Value
 * element's bit field is extracted, decoded into a DataEntity, calibrated, filtered and raised
 * through EntityReceived; decoded values can select submodes, fire triggers and fill combined
 * codes. Error-history packets are decoded separately into a name/value table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;

using System.IO;

using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Windows.Forms;

using System.Diagnostics;

using TalbeNia.Shared;

namespace TalbeNia.Communicator
{
	/// <summary>
	/// Instance state is rebuilt by each Initialize call, except the combiner working copies, which
	/// persist in _combineForms between packets until the next Initialize.
	/// </summary>
	public class ProtocolParser
	{

		/// <summary>
		/// Static, so every instance shares the manager created by the most recent Initialize;
		/// every "ns:"-prefixed XPath query in this class depends on it.
		/// </summary>
		public static XmlNamespaceManager NamespaceManager
		{
			get { return ProtocolParser._namespaceManager; }
		}

		/// <summary>
		/// Outer key is an entity ID; the inner dictionary maps each ConfidentialID text to the
		/// concatenated TargetOperation text of the matching If, as filled by
		/// SecurityOptionIfCondition.
		/// </summary>
		public Dictionary<string, Dictionary<string, String>> SecurityOptionID
		{
			get
			{
				return this._securityOptionID;
			}
		}

		public String Type
		{ get { return _type; } }
		public String ModelName
		{ get { return _modelName; } }
		/// <summary>
		/// Holds one entry per address, not per range, so a lookup is a single dictionary hit.
		/// </summary>
		public Dictionary<int, string> DeviceRange
		{ get { return _deviceRange; } }

		private string _type;
		private string _modelName;
		private XPathDocument _protocol;

		/// <summary>
		/// Keys look like category + "_" + mode in uppercase hex without padding, so category "X"
		/// with mode 26 gives "X_1A".
		/// </summary>
		private Dictionary<string, XPathNavigator> _protocolByModeTable;
		/// <summary>
		/// Keys are category, the selecting Value's ID and that value's decoded text, joined by
		/// "_".
		/// </summary>
		private Dictionary<string, XPathNavigator> _protocolBySubModeTable;
		/// <summary>
		/// Holds the CombineMode templates keyed by form ID, plus working copies keyed by form ID
		/// and sender address that ParseCombine adds and rewrites.
		/// </summary>
		private Dictionary<string, string> _combineForms;
		private Dictionary<int, string> _deviceRange;
		/// <summary>
		/// Scratch table for one error-history packet; it is cleared before and after each packet.
		/// </summary>
		private Dictionary<string, string> _eepromDataTable;
		/// <summary>
		/// Keyed by each Factor's text, with its ID attribute as the value.
		/// </summary>
		private Dictionary<string, string> _refrigerantFactorTable;
		/// <summary>
		/// Holds the EEPROMDataFormat element; a later element of that name replaces an earlier
		/// one.
		/// </summary>
		private XPathNavigator _eepromValueXNavigator;
		private Dictionary<string, Dictionary<string, String>> _securityOptionID;
		private MappingTable _mappingTable;
		private string _refrigerantDetectID;
		private string _refrigerantDetectValue;
		/// <summary>
		/// Remembers whether the last detection value matched, so DetectedRefrigerantMode is raised
		/// only when this state flips.
		/// </summary>
		private bool _refrigerantModeRun;

		public string Value802 = String.Empty;
		public string Value804 = String.Empty;

		public event EventHandler<DataEntityEventArgs> EntityReceived;
		public event EventHandler<RuleEntityEventArgs> RuleEntityReceived;
		public event EventHandler<ParsedEEPROMPacketEventArgs> ErrorHistroyPacketParsed;
		public event EventHandler<RefrigerantFactorEventArgs> DetectedRefrigerantMode;

		private static XmlNamespaceManager _namespaceManager;

		/// <summary>
		/// The tables are created once here and only cleared afterwards, so references to them stay
		/// the same across reloads.
		/// </summary>
		public ProtocolParser()
		{
			_protocolByModeTable = new Dictionary<string, XPathNavigator>();
			_protocolBySubModeTable = new Dictionary<string, XPathNavigator>();
			_combineForms = new Dictionary<String, string>();
			_deviceRange = new Dictionary<int, string>();
			_eepromDataTable = new Dictionary<string, string>();
			_refrigerantFactorTable = new Dictionary<string, string>();
			_securityOptionID = new Dictionary<string, Dictionary<string, String>>();
		}

		public void Initialize(String protocolPath, PacketTokenizer tokenizer)
		{
			// The handlers are removed first, so that a reload with the same tokenizer decodes every
			// packet once.
			tokenizer.PacketReceived -= new EventHandler<PacketReceivedEventArgs>(_tokenizer_PacketReceived);
			tokenizer.EntireErrorHistoryPacketReceived -= new EventHandler<PacketReceivedEventArgs>(_tokenizer_EntireErrorHistoryPacketReceived);
			tokenizer.PacketReceived += new EventHandler<PacketReceivedEventArgs>(_tokenizer_PacketReceived);
			tokenizer.EntireErrorHistoryPacketReceived += new EventHandler<PacketReceivedEventArgs>(_tokenizer_EntireErrorHistoryPacketReceived);

			// The tables are cleared so that a reload starts fresh. _eepromValueXNavigator is not
			// reset here.
			_protocolByModeTable.Clear();
			_protocolBySubModeTable.Clear();
			_combineForms.Clear();
			_deviceRange.Clear();
			_eepromDataTable.Clear();
			_refrigerantFactorTable.Clear();
			_securityOptionID.Clear();
			_triggerContainer = null;
			_refrigerantDetectID = "";
			_refrigerantDetectValue = "";
			_refrigerantModeRun = false;

			// The schema file is resolved from the application's start-up folder, not from the
			// protocol file's folder.
			XmlSchemaSet schemaset = new XmlSchemaSet();
			schemaset.Add("urn:AirKitRuleSchema", Path.Combine(Application.StartupPath, "Projects", "RuleScript", "AirKitRuleSchema.xsd"));
			
			XmlReaderSettings readerSettings = new XmlReaderSettings();
			readerSettings.ProhibitDtd = false;
			// With no resolver, external resources referenced by the document are not fetched.
			readerSettings.XmlResolver = null;
			readerSettings.ValidationType = ValidationType.Schema;
			readerSettings.Schemas = schemaset;
			// The handler throws, so any reported validation problem stops reading and ends
			// Initialize with an exception.
			readerSettings.ValidationEventHandler +=new ValidationEventHandler(ValidationErrorEventHandler);

			// The buffer is either the file's bytes or their decrypted form; GetBufferProtocolXml
			// decides which.
			byte[] buffer = GetBufferProtocolXml(protocolPath);
			Stream bufferStream = new MemoryStream(buffer);

			XmlReader reader = XmlReader.Create(bufferStream, readerSettings);
			XPathDocument protocol = new XPathDocument(reader);

			XPathNavigator navigator = protocol.CreateNavigator();
			// The manager must exist before the parsing calls below, since they all run "ns:"
			// queries through it.
			_namespaceManager = new XmlNamespaceManager(navigator.NameTable);
			_namespaceManager.AddNamespace("ns", "urn:AirKitRuleSchema");

			Variables.ParseRule(navigator.Select("/ns:RS485Protocol/ns:VariableList", _namespaceManager));

			XPathNodeIterator modeIterator = navigator.Select("/ns:RS485Protocol/ns:DeviceModel", _namespaceManager);
			// Only the first DeviceModel element is read; any later ones are ignored.
			modeIterator.MoveNext();
			ParseDeviceModel(modeIterator.Current);

			modeIterator = navigator.Select("/ns:RS485Protocol/ns:MappingTable", _namespaceManager);
			// A protocol without a MappingTable leaves _mappingTable null.
			if (modeIterator.Count != 0)
			{
				_mappingTable = new MappingTable(modeIterator);
			}
			else
			{
				_mappingTable = null;
			}
		}
		/// <summary>
		/// Dispatches each child element by name into the matching table; elements with other names
		/// are skipped, and document order is kept.
		/// </summary>
		private void ParseDeviceModel(XPathNavigator deviceModel)
		{
			XPathNodeIterator iterator = deviceModel.SelectChildren(XPathNodeType.Element);

			foreach (XPathNavigator navigator in iterator)
			{
				switch (navigator.Name)
				{
					case "Trigger":
						CreateTrigger(navigator);
						break;
					case "Combiner":
						CreateCombineDictionary(navigator);
						break;
					case "AddressRange":
						AddToDeviceRange(navigator, this._deviceRange);
						break;
					case "ResponseProtocol":
						AddToProtocolSet(navigator);
						break;
					case "EEPROMDataFormat":
						this._eepromValueXNavigator = navigator;
						break;
					case "RefrigerantDetection":
						SaveRefrigerantFactor(navigator);
						break;
				}
			}

		}

		/// <summary>
		/// The detection ID and Value attributes name the LIST entity, and the raw number, that
		/// ParseValueElement checks. A repeated Factor text makes Dictionary.Add throw.
		/// </summary>
		private void SaveRefrigerantFactor(XPathNavigator thisElement)
		{
			this._refrigerantDetectID = thisElement.GetAttribute("ID", "");
			this._refrigerantDetectValue = thisElement.GetAttribute("Value", "");

			XPathNodeIterator list = thisElement.Select("ns:Factor", _namespaceManager);
			
			foreach (XPathNavigator factor in list)
			{
				string key = factor.GetAttribute("ID", "");
				string value = factor.Value;

				_refrigerantFactorTable.Add(value, key);
			}
		}
		/// <summary>
		/// Each CombineMode maps an ID to a Format template string; a repeated ID throws from
		/// Dictionary.Add.
		/// </summary>
		private void CreateCombineDictionary(XPathNavigator thisElement)
		{
			XPathNodeIterator list = thisElement.Select("ns:CombineMode", _namespaceManager);
			foreach (XPathNavigator combine in list)
			{
				string key = combine.GetAttribute("ID", "");
				string value = combine.GetAttribute("Format", "");
				_combineForms.Add(key, value);
			}
		}

		/// <summary>
		/// Keyed by SourceID. Only the first Trigger for a source is kept; later ones with the same
		/// SourceID are ignored. The field stays null until a Trigger is seen.
		/// </summary>
		Dictionary<string, XPathNavigator> _triggerContainer;
		private void CreateTrigger(XPathNavigator thisElement)
		{
			if (this._triggerContainer == null)
			{
				this._triggerContainer = new Dictionary<string, XPathNavigator>();
			}
			string key = thisElement.GetAttribute("SourceID", "");
			if (this._triggerContainer.ContainsKey(key))
			{

			}
			else this._triggerContainer.Add(key, thisElement);
		}

		/// <summary>
		/// Mode Type is read as hex and reformatted by GenerateProtocolModeHashKey, so "0A" and "A"
		/// give the same key; a repeated mode in one category throws. Each SubMode/Mode Type is
		/// kept as written and later compared with a decoded value's text.
		/// </summary>
		private void AddToProtocolSet(XPathNavigator thisElement)
		{

			string deviceType = thisElement.GetAttribute("DeviceCategory", "");

			XPathNodeIterator iterator = thisElement.SelectChildren(XPathNodeType.Element);

			int mode = 0;
			string modeKey = null;
			string submodeKey = null;
			foreach (XPathNavigator child in iterator)
			{
				switch (child.Name)
				{
					case "Mode":
						mode = Convert.ToInt32(child.GetAttribute("Type", ""), 16);
						modeKey = GenerateProtocolModeHashKey(deviceType, mode);
						this._protocolByModeTable.Add(modeKey,child);
						break;
					case "SubMode":
						submodeKey = child.GetAttribute("ValueID", "");
						XPathNodeIterator submode = child.Select("ns:Mode", _namespaceManager);
						foreach (XPathNavigator submodeElement in submode)
						{
							// The key matches the one ParseValue builds from a decoded value; for
							// a LIST value that is the localized item text, for a numeric one the
							// calibrated double's text, such as "3".
							String key = GenerateProtocolSubmodeHashKey(deviceType, submodeKey, submodeElement.GetAttribute("Type", ""));
							this._protocolBySubModeTable.Add(key, submodeElement);
						}
						break;
				}
			}

		}

		/// <summary>
		/// Adds every address from Min to Max inclusive, so Min 16 and Max 31 add 16 entries, and
		/// Max below Min adds none. An address already present in another range throws. The range
		/// is also announced as a RuleEntity with Min and Max children.
		/// </summary>
		private void AddToDeviceRange(XPathNavigator thisElement, Dictionary<int, string> deviceRange)
		{
			string deviceType = thisElement.GetAttribute("DeviceCategory", "");

			int min = thisElement.SelectSingleNode("./ns:Min", _namespaceManager).ValueAsInt;
			int max = thisElement.SelectSingleNode("./ns:Max", _namespaceManager).ValueAsInt;

			for (int i = min; i <= max; i++)
			{
				deviceRange.Add(i, deviceType);
			}

			RuleEntity e = new RuleEntity(thisElement.Name);
			e.Attributes.Add("DeviceCategory", deviceType);
			RuleEntity child;

			child = new RuleEntity("Min");
			child.Value = min;
			e.ChildRules.Add(child.Name, child);

			child = new RuleEntity("Max");
			child.Value = max;
			e.ChildRules.Add(child.Name, child);


			if (this.RuleEntityReceived != null)
			{
				RuleEntityReceived(this, new RuleEntityEventArgs(e));
			}
		}
		/// <summary>
		/// Uses uppercase hex, so id 26 becomes "1A" with no padding.
		/// </summary>
		private string GenerateProtocolModeHashKey(string deviceType, int id)
		{
			return deviceType + "_" + string.Format("{0:X}", id);
		}
		private string GenerateProtocolSubmodeHashKey(string deviceType, string id, string value)
		{
			return deviceType + "_" + id + "_" + value;
		}

		string GenerateCombinerHashKey(String formID, String address)
		{
			return formID + "_" + address;
		}
        /// <summary>
        /// Packets whose sender address or mode has no table entry are dropped without any event.
        /// </summary>
        private void _tokenizer_PacketReceived(object sender, PacketReceivedEventArgs e)
        {
			if (this.CheckDecodable(e.SenderAddress, e.Mode))
			{
				ParsePacket(e);
			}
		}

		/// <summary>
		/// Bits in each byte are mirrored first, so that ExtractBits reads each field most
		/// significant bit first. Variables.ParseData receives the VariableAssign nodes before any
		/// Value is decoded.
		/// </summary>
		private void ParsePacket(PacketReceivedEventArgs e)
		{
			byte[] reversedByte = ReverseByte(e.Packet);

			string deviceType = _deviceRange[e.SenderAddress];

			string modeKey = GenerateProtocolModeHashKey(deviceType, e.Mode);

			XPathNavigator modeNavigator = _protocolByModeTable[modeKey];

			XPathNodeIterator valuesIterator = modeNavigator.Select("./ns:Value", _namespaceManager);

			XPathNodeIterator varAssignIterator = modeNavigator.Select("./ns:VariableAssign", _namespaceManager);

			Variables.ParseData(e, reversedByte, deviceType, varAssignIterator);

			foreach (XPathNavigator valuesNavigator in valuesIterator)
			{
				ParseValue(e, reversedByte, deviceType, valuesNavigator);
			}
		}

		/// <summary>
		/// Follows at most three levels: the top Value, the Values of the submode it selects, and
		/// the Values of the submodes those select. A null result, from a disabled or filtered
		/// Value, ends that branch; third-level results only raise events.
		/// </summary>
		private void ParseValue(PacketReceivedEventArgs e, byte[] reversedByte, String deviceType, XPathNavigator valuesNavigator)
		{
			object value = ParsePacketByModeValue(valuesNavigator, e.SenderAddress, e.DestAddress, deviceType, reversedByte, e.TimeStamp);

			if (value == null)
				return;

			String subModeKey = GenerateProtocolSubmodeHashKey(deviceType,
				GetID(valuesNavigator), value.ToString());


			if (this._protocolBySubModeTable.ContainsKey(subModeKey))
			{
				XPathNavigator subModeNavigator = _protocolBySubModeTable[subModeKey];
				XPathNodeIterator subValueIterator = subModeNavigator.Select("./ns:Value", _namespaceManager);
				foreach (XPathNavigator valuesNavigator2 in subValueIterator)
				{
					object subValue = ParsePacketByModeValue(valuesNavigator2, e.SenderAddress, e.DestAddress, deviceType, reversedByte, e.TimeStamp);
					if (subValue == null)
						continue;
					string subModeKey2 = GenerateProtocolSubmodeHashKey(deviceType,
						GetID(valuesNavigator2), subValue.ToString());

					if (this._protocolBySubModeTable.ContainsKey(subModeKey2))
					{
						XPathNavigator subModeNavigator2 = _protocolBySubModeTable[subModeKey2];
						XPathNodeIterator subValueIterator2 = subModeNavigator2.Select("./ns:Value", _namespaceManager);

						foreach (XPathNavigator valuesNavigator3 in subValueIterator2)
						{
							ParsePacketByModeValue(valuesNavigator3, e.SenderAddress, e.DestAddress, deviceType, reversedByte, e.TimeStamp);
						}
					}
				}
			}
		}

		/// <summary>
		/// Unlike ParsePacket, bits come straight from the raw packet, in BitArray's
		/// least-significant-first order and without the 24-bit offset. Each Value adds one entry,
		/// or one entry per mask item, and a repeated name throws from Dictionary.Add.
		/// </summary>
		private void ParseErrorHistoryPacket(PacketReceivedEventArgs e)
		{
			// A packet that failed to parse may have left values behind.
			this._eepromDataTable.Clear();

			XPathNodeIterator valuesIterator = _eepromValueXNavigator.Select("./ns:Value",_namespaceManager);

			foreach (XPathNavigator valuesNavigator in valuesIterator)
			{
				string name = GetName(valuesNavigator);

				// short.Parse requires both bit positions to fit in 16 bits.
				int start = short.Parse(valuesNavigator.GetAttribute("BitStart", ""));
				int end = short.Parse(valuesNavigator.GetAttribute("BitEnd", ""));

				BitArray bits = ExtractBitsOfEEPROMPacket(start, end, e.Packet);

				string valueType = GetType(valuesNavigator);
				valueType = valueType.ToUpper();

				switch (valueType)
				{
					case "NUMERIC":
					case "BOOL":
						{
							Object data = ConvertToNumericOfEEPROM(bits);

							data = CalibrateIfCondition(valuesNavigator, data);
							data = CalibrateValue(valuesNavigator, data);

							string value = data.ToString();
							this._eepromDataTable.Add(name, value);
							break;
						}
					case "LIST":
						{
							int data = ConvertToNumericOfEEPROM(bits);
							String value = GetListString(data, valuesNavigator);
							this._eepromDataTable.Add(name, value);
							break;
						}
					case "MASK":
						{
							XPathNodeIterator maskNav = valuesNavigator.Select("./ns:Mask/ns:Maskitem", _namespaceManager);
							foreach (XPathNavigator maskNavItem in maskNav)
							{
								int bit = Convert.ToInt16(maskNavItem.GetAttribute("Bit", ""));
								name = maskNavItem.Value;
								string valueString;
								// Here Bit indexes the extracted field directly, unlike
								// GetMaskString, which counts from its end.
								if (Convert.ToInt16(bits[bit]) == 0)
									valueString = "Off";
								else
									valueString = "On";

								this._eepromDataTable.Add(name, valueString);
							}
							break;
						}
				}

			}

			if (this.ErrorHistroyPacketParsed != null)
			{
				this.ErrorHistroyPacketParsed(this, new ParsedEEPROMPacketEventArgs(this._eepromDataTable));
			}

			// The table is emptied right after the event returns.
			this._eepromDataTable.Clear();

		}

		/// <summary>
		/// Returns true only when the sender lies in a known address range and that category has a
		/// table entry for the mode; ParsePacket relies on both lookups succeeding.
		/// </summary>
		private bool CheckDecodable(int senderAddress, int mode)
		{
			if (!_deviceRange.ContainsKey(senderAddress))
			{
				return false;
			}

			String deviceType = _deviceRange[senderAddress];
			String modeKey = GenerateProtocolModeHashKey(deviceType, mode);
			if (!_protocolByModeTable.ContainsKey(modeKey))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Called with packet bits, or with null bits for a trigger-derived clone, which then keeps
		/// the source's Data and Type. The steps run in order: EnableWhen gate, security class,
		/// decode, operations, type-specific handling, combiner, security options, then the event.
		/// Returns Data, which ParseValue uses to pick submodes; null means disabled or filtered.
		/// </summary>
		public object ParseValueElement(DataEntity dataEntity, BitArray rawDataBits, XPathNavigator valuesNavigator)
		{
			if (!EnableWhen.Parse(dataEntity.SenderAddress, valuesNavigator))
			{
				return null;
			}

			int securityClass = this.GetSecurityClass(valuesNavigator);
			dataEntity.SecurityClass = securityClass;


			object value;
			int listValue;
			DataEntityType valueType;

			if (rawDataBits != null)
			{
				// Without bits, Data, ListValue and Type keep whatever the caller set, such as a
				// clone's values.
				this.DecodeValue(rawDataBits, valuesNavigator, out value, out listValue, out valueType);
				dataEntity.Data = value;
				dataEntity.ListValue = listValue;
				dataEntity.Type = valueType;
			}

			// A HashMap operation can set Data to null, which skips all of the type-specific
			// handling below.
			XPathNodeIterator operationIterator = valuesNavigator.Select("child::ns:Operation", _namespaceManager);

			foreach (XPathNavigator operationElement in operationIterator)
			{
				this.DoOperation(dataEntity, operationElement);
			}

			if (dataEntity.Data != null)
			{
				switch (dataEntity.Type)
				{
					case DataEntityType.NUMERIC:
					case DataEntityType.BOOLEAN:
						// ChangeEntityIf and CalibrateIfCondition both test the value before
						// CalibrateValue. Raw 200 with If GREATERTHEN 127 holding Calibrate SUB
						// 256 gives -56, and a top-level Calibrate MUL 0.5 then gives -28.
						this.ChangeEntityIf(valuesNavigator, dataEntity);
						dataEntity.Data = this.CalibrateIfCondition(valuesNavigator, dataEntity.Data);
						dataEntity.Data = this.CalibrateValue(valuesNavigator, dataEntity.Data);
						// The filter check comes last, so a rejected value raises no event and
						// selects no submode.
						if (!this.ApplyFilter(valuesNavigator, dataEntity.Data))
						{
							return null;
						}
						break;

					case DataEntityType.LIST:
						if (dataEntity.ID == this._refrigerantDetectID)
						{
							// Compares the raw bit value, not the localized list text held in
							// Data.
							if (Convert.ToInt32(this._refrigerantDetectValue) == ConvertToNumeric(rawDataBits))
							{
								if (!this._refrigerantModeRun)
								{
									this._refrigerantModeRun = true;
									if (this.DetectedRefrigerantMode != null)
									{
										DetectedRefrigerantMode(this, new RefrigerantFactorEventArgs(this._refrigerantModeRun, this._refrigerantFactorTable));
									}
								}
							}
							else
							{
								if (this._refrigerantModeRun == true)
								{
									this._refrigerantModeRun = false;
									if (this.DetectedRefrigerantMode != null)
									{
										DetectedRefrigerantMode(this, new RefrigerantFactorEventArgs(this._refrigerantModeRun, this._refrigerantFactorTable));
									}
								}
							}
						}
						break;

					case DataEntityType.MASK:
						// A trigger-derived entity has no bits of its own for per-bit events.
						if (rawDataBits != null)
						{
							this.OnMaskEvent(rawDataBits, valuesNavigator, dataEntity);
						}
						break;
				}

				// Only numeric values feed combiners; by now Data is a double.
				if (dataEntity.Type == DataEntityType.NUMERIC)
				{
					this.ParseCombine(valuesNavigator, dataEntity.DeviceType,
						dataEntity.TimeStamp, dataEntity);
				}
			}

			// Runs after calibration, so its EQUAL operands are compared with the final value.
			this.SecurityOptionIfCondition(valuesNavigator, dataEntity);

			this.PushDataEntityEvent(dataEntity);

			return dataEntity.Data;

		}

		/// <summary>
		/// Only the "HashMap" operator has an effect; other operators are ignored.
		/// </summary>
		private void DoOperation(DataEntity dataEntity, XPathNavigator thisElement)
		{
			string operation = thisElement.GetAttribute("Operator", "");
			switch(operation)
			{
				case "HashMap":
					DoOperationHashMap(dataEntity, thisElement);
					break;
			}
		}

		/// <summary>
		/// Needs a Parameter named "mapName"; its text names the map, and the current Data text is
		/// the lookup key. No mapping sets Data to null. A found mapping replaces Data only for
		/// NUMERIC entities.
		/// </summary>
		private void DoOperationHashMap(DataEntity dataEntity, XPathNavigator thisElement)
		{
			XPathNavigator parameter = thisElement.SelectSingleNode("./ns:Parameter", _namespaceManager);
			if (parameter == null || parameter.GetAttribute("Name", "") != "mapName")
			{
				return;
			}

			String mappingResult = this._mappingTable.GetValue(parameter.Value, dataEntity.Data.ToString());
			if (mappingResult == null)
			{
				dataEntity.Data = null;
			}
			else if (dataEntity.Type == DataEntityType.NUMERIC)
			{
				dataEntity.Data = Double.Parse(mappingResult);
			}
		}

		/// <summary>
		/// Maps the Type text, case-insensitively, to an entity type; unknown text is treated as
		/// NUMERIC. ListValue stays -1 unless the type is LIST. For LIST, value is the localized
		/// item text and listValue the raw number; for MASK, value is the joined text of the set
		/// bits.
		/// </summary>
		private void DecodeValue(BitArray rawDataBits, XPathNavigator valuesNavigator,
			out object value, out int listValue, out DataEntityType valueType)
		{
			listValue = -1;
			value = null;

			string strType = this.GetType(valuesNavigator).ToUpper();

			switch (strType)
			{
				case "NUMERIC":
					valueType = DataEntityType.NUMERIC;
					break;
				case "BOOL":
					valueType = DataEntityType.BOOLEAN;
					break;
				case "LIST":
					valueType = DataEntityType.LIST;
					break;
				case "MASK":
					valueType = DataEntityType.MASK;
					break;
				default:
					valueType = DataEntityType.NUMERIC;
					break;
			}

			switch (valueType)
			{
				case DataEntityType.NUMERIC:
				case DataEntityType.BOOLEAN:
					value = ConvertToNumeric(rawDataBits);
					break;

				case DataEntityType.LIST:
					listValue = ConvertToNumeric(rawDataBits);
					value = this.GetListString(ConvertToNumeric(rawDataBits), valuesNavigator);
					break;
				case DataEntityType.MASK:
					value = this.GetMaskString(rawDataBits, valuesNavigator);
					break;

			}
		}

		/// <summary>
		/// Each call builds a fresh entity, so no state carries over from one Value to the next.
		/// BitStart and BitEnd count from just after the three-byte header that ExtractBits skips.
		/// </summary>
		private object ParsePacketByModeValue(XPathNavigator valuesNavigator, int senderAddress, int destAddress, String deviceType,byte[] reversedByte, DateTime timeStamp)
		{
			DataEntity dataEntity = new DataEntity();
			dataEntity.SenderAddress = senderAddress;
			dataEntity.DestAddress = destAddress;
			dataEntity.ID = GetID(valuesNavigator);
			dataEntity.Name = GetName(valuesNavigator);
			dataEntity.Unit = GetUnit(valuesNavigator);
			dataEntity.DeviceType = deviceType;
			dataEntity.TimeStamp = timeStamp;
			dataEntity.IsFixed = GetIsFixed(valuesNavigator);

			int start = short.Parse(valuesNavigator.GetAttribute("BitStart", ""));
			int end = short.Parse(valuesNavigator.GetAttribute("BitEnd", ""));
			BitArray rawDataBits = ExtractBits(start, end, reversedByte);

			return this.ParseValueElement(dataEntity, rawDataBits, valuesNavigator);
		}

		/// <summary>
		/// After EntityReceived, a Trigger whose SourceID equals the entity ID evaluates its first
		/// Value on a clone. Only ID and Unit are replaced on the clone, and null bits are passed,
		/// so the source's decoded Data and Type are reused. Since ParseValueElement ends here
		/// again, triggers can chain.
		/// </summary>
		private void PushDataEntityEvent(DataEntity dataEntity)
		{
			if (this.EntityReceived != null)
			{
				this.EntityReceived(this, new DataEntityEventArgs(dataEntity));
			}

			XPathNavigator trigger;
			if (this._triggerContainer != null)
			{
				if (this._triggerContainer.TryGetValue(dataEntity.ID, out trigger))
				{
					XPathNavigator values = trigger.SelectSingleNode("child::ns:Value", _namespaceManager);
					DataEntity newentry = dataEntity.Clone();
					newentry.ID = this.GetID(values);
					newentry.Unit = this.GetUnit(values);

					this.ParseValueElement(newentry, null, values);
				}
			}

		}

		/// <summary>
		/// Only EQUAL Ifs count. A LIST entity compares its raw ListValue; others compare Data as
		/// text, so a double 2.0 compares as "2". A match resets the entity's inner table and maps
		/// each ConfidentialID to all TargetOperation texts joined together. When some EQUAL If
		/// carries target operations but none matches, the existing entry is emptied.
		/// </summary>
		private void SecurityOptionIfCondition(XPathNavigator valuesNavigator, DataEntity thisEntity)
		{
			XPathNodeIterator ifStatement = valuesNavigator.Select("ns:If", _namespaceManager);

			string targetValue;
			bool found = false;
			bool hasRef = false;
			foreach (XPathNavigator ifstatement in ifStatement)
			{
				string operation = ifstatement.GetAttribute("Operation", "");
				string operand = ifstatement.GetAttribute("Operand", "");

				switch (operation.ToUpper())
				{
					case "EQUAL":
						if (thisEntity.Type == DataEntityType.LIST)
						{
							targetValue = thisEntity.ListValue.ToString();
						}
						else
						{
							targetValue = Convert.ToString(thisEntity.Data);
						}
						
						XPathNodeIterator securityOptionIterator = ifstatement.Select("ns:SecurityOption/ns:TargetOperation", _namespaceManager);
						if (securityOptionIterator.Count > 0)
						{
							hasRef = true;
						}
						if (targetValue == operand)
						{
							found = true;


							string concatContext = "";

							if (this._securityOptionID.ContainsKey(thisEntity.ID))
							{
								// A later matching If clears what an earlier match wrote, so only
								// the last match remains.
								this._securityOptionID[thisEntity.ID].Clear();
							}
							else
							{
								this._securityOptionID.Add(thisEntity.ID, new Dictionary<string, string>());
							}

							foreach (XPathNavigator targetOperation in securityOptionIterator)
							{
								concatContext += targetOperation.Value;
							}

							XPathNodeIterator confidentialIDIterator = ifstatement.Select("ns:SecurityOption/ns:ConfidentialID", _namespaceManager);

							foreach (XPathNavigator confidentialID in confidentialIDIterator)
							{
								this._securityOptionID[thisEntity.ID].Add(confidentialID.Value, concatContext);


							}

						}
						break;
				}
			}

			if ((!found) && hasRef)
			{
				if (_securityOptionID.ContainsKey(thisEntity.ID))
				{
					_securityOptionID[thisEntity.ID].Clear();
				}

			}
		}


		/// <summary>
		/// Writes this value into character positions of a per-sender copy of the form template;
		/// the copy persists, so several values build one code over time. Template "E000" with
		/// Digits "1/2/3", Type DEC and Data 12 formats "012" and gives "E012". Each update raises
		/// the full code as a new entity whose ID and Name are the form ID.
		/// </summary>
		private void ParseCombine(XPathNavigator valuesNavigator, string deviceType, DateTime timeStamp, DataEntity dataEntity)
		{
			string formID;
			string[] digits;

			string formType;
			bool hasElement = GetCombiner(valuesNavigator, out formID, out digits, out formType);
			if (hasElement)
			{
				string formatString;
				if (this._combineForms.TryGetValue(formID, out formatString))
				{
					String key = GenerateCombinerHashKey(formID, Convert.ToString(dataEntity.SenderAddress));

					// The working copy starts from the template the first time this form is seen
					// for this sender.
					if (!this._combineForms.ContainsKey(key))
					{
						_combineForms.Add(key, formatString);
					}

					string value = dataEntity.Data.ToString();

					if (formType == "DEC")
					{
						string format = "{0:D" + Convert.ToString(digits.Length) + "}";
						// Convert.ToInt32 rounds the double to the nearest integer first. A result
						// longer than the digit count uses only its leading characters.
						value = string.Format(format, Convert.ToInt32(dataEntity.Data));
					}
					else
						if (formType == "HEX")
						{
							string format = "{0:X" + Convert.ToString(digits.Length) + "}";
							value = string.Format(format, Convert.ToInt32(dataEntity.Data));
						}
					else
							if (formType == "ASCII")
							{
								value = Convert.ToChar(Convert.ToInt32(dataEntity.Data)).ToString();
							}

					// Digits lists zero-based target positions, and the i-th position receives the
					// i-th character of the formatted value.
					char[] newForm = this._combineForms[key].ToCharArray();

					for (int i = 0; i < digits.Length; i++)
					{
						int index = Convert.ToInt16(digits[i]);
						newForm[index] = value[i];
					}

					this._combineForms[key] = new string(newForm);

					DataEntity combinedCode = new DataEntity();
					combinedCode.SenderAddress = dataEntity.SenderAddress;
					combinedCode.DestAddress = dataEntity.DestAddress;
					combinedCode.ID = formID;
					combinedCode.Name = formID;
					combinedCode.TimeStamp = timeStamp;
					combinedCode.DeviceType = deviceType;

					String form = this._combineForms[key];
					// A form that still equals "E000" is reported as an empty code.
					if (form == "E000")
					{
						combinedCode.Data = "";
					}
					else
					{
						combinedCode.Data = form;
					}
					// The combined code goes through PushDataEntityEvent, so a trigger keyed on the
					// form ID also fires.
					PushDataEntityEvent(combinedCode);
				}
			}
		}

		/// <summary>
		/// Items are checked in document order without stopping, so the last matching item wins.
		/// "min~max" matches inclusively, so "3~5" matches 4; other values need an exact match, and
		/// text that fails to convert is skipped by the catch. With no match the List's
		/// DefaultValue is used, or an empty string when there is none.
		/// </summary>
		private string GetListString(int value, XPathNavigator thisNavigator)
		{
			XPathNodeIterator iterator = thisNavigator.Select("./ns:List/ns:Listitem", _namespaceManager);
			string result = string.Empty;

			string[] range;
			int min, max;

			foreach (XPathNavigator current in iterator)
			{
				if (current.GetAttribute("value", "") != string.Empty)
				{
					string itemValue = current.GetAttribute("value", "");

					if (itemValue.Contains("~"))
					{
						range = itemValue.Split('~');
						min = Convert.ToInt16(range[0], 10);
						max = Convert.ToInt16(range[1], 10);
						if (value <= max && value >= min)
							result = this.GetLocalizedValueFromNameElement(current);
					}
					else
					{
						try
						{
							if (value == Convert.ToInt16(itemValue))
								result = this.GetLocalizedValueFromNameElement(current);
						}
						catch (Exception)
						{
						}
					}
				}
			}

			if (result == string.Empty)
			{
				iterator = thisNavigator.Select("./ns:List/ns:DefaultValue", _namespaceManager);
				if (iterator.Count > 0)
				{
					iterator.MoveNext();
					result = this.GetLocalizedValueFromNameElement(iterator.Current);
				}
			}
			return result;
		}

		/// <summary>
		/// Bit counts from the field's least significant end: in an 8-bit field, Bit 0 reads index
		/// 7. Set bits with a nonzero Priority come first, in ascending priority; the rest follow
		/// in document order. Each text ends with "/". A repeated Priority among set bits throws
		/// from SortedList.Add.
		/// </summary>
		private string GetMaskString(BitArray value, XPathNavigator thisNavigator)
		{
			SortedList<int, string> priorityOutput = new SortedList<int, string>();
			XPathNodeIterator iterator = thisNavigator.Select("./ns:Mask/ns:Maskitem", _namespaceManager);
			string result = string.Empty;
			string priorityListString = string.Empty;

			foreach (XPathNavigator current in iterator)
			{
				int bit = value.Length - 1 - Convert.ToInt16(current.GetAttribute("Bit", ""));

				int priority = 0;
				if (current.GetAttribute("Priority", "") != string.Empty)
					priority = Convert.ToInt16(current.GetAttribute("Priority", ""));

				if (value.Get(bit))
				{
					string str = this.GetLocalizedValueFromNameElement(current);
					if (priority != 0)
					{
						priorityOutput.Add(priority, str);
					}
					else
					{
						result = result + str + "/";
					}
				}
			}
			foreach (KeyValuePair<int, string> id in priorityOutput)
			{
				priorityListString = priorityListString + id.Value + "/";
			}
			result = priorityListString + result;
			if (result == string.Empty)
			{
				iterator = thisNavigator.Select("./ns:Mask/ns:DefaultValue", _namespaceManager);
				if (iterator.Count > 0)
				{
					iterator.MoveNext();
					result = GetLocalizedValueFromNameElement(iterator.Current);
				}
			}
			return result;
		}

		/// <summary>
		/// A ResourceID takes precedence over inline text. Otherwise the String whose Language
		/// equals the current UI culture's two-letter code is used, then the String with no
		/// Language attribute.
		/// </summary>
		public string GetLocalizedValueFromNameElement(XPathNavigator thisNavigator)
		{
			string resourceID = thisNavigator.GetAttribute("ResourceID", "");
			if (resourceID != string.Empty)
			{
				return LocalText.GetInstance().GetDomainText(resourceID);
			}

			string currentLanguage = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
			XPathNavigator element = 
				thisNavigator.SelectSingleNode("child::ns:String[@Language='" + currentLanguage + "']", _namespaceManager);

			if (element == null)
			{
				element = thisNavigator.SelectSingleNode("child::ns:String[not(@Language)]", _namespaceManager);
			}
			return element.Value;
		}

		/// <summary>
		/// Raises one BOOLEAN entity per mask item, with Data 0 or 1, whether or not the bit is
		/// set. Each goes through PushDataEntityEvent, so triggers keyed on a mask item's ID also
		/// fire.
		/// </summary>
		private void OnMaskEvent(BitArray value, XPathNavigator thisNavigator, DataEntity dataEntity)
		{
			XPathNodeIterator iterator = thisNavigator.Select("./ns:Mask/ns:Maskitem",_namespaceManager);
			DataEntity maskDataEntity;
			int bit;
			foreach (XPathNavigator current in iterator)
			{
				maskDataEntity = new DataEntity();
				maskDataEntity.SenderAddress = dataEntity.SenderAddress;
				maskDataEntity.DestAddress = dataEntity.DestAddress;
				maskDataEntity.DeviceType = dataEntity.DeviceType;
				maskDataEntity.ID = current.GetAttribute("ID", "");
				maskDataEntity.TimeStamp = dataEntity.TimeStamp;

				// Uses the same count-from-the-end rule as GetMaskString.
				bit = value.Length - 1 - Convert.ToInt16(current.GetAttribute("Bit", ""));
				
				maskDataEntity.Name = this.GetLocalizedValueFromNameElement(current);
				maskDataEntity.Data = Convert.ToInt16(value.Get(bit));
				maskDataEntity.Type = DataEntityType.BOOLEAN;
				
				this.PushDataEntityEvent(maskDataEntity);
			}
		}

		/// <summary>
		/// Returns the first Name child's text; a Value with no Name leaves Current without a node.
		/// </summary>
		private string GetName(XPathNavigator thisNavigator)
		{
			XPathNodeIterator iterator = thisNavigator.Select("./ns:Name", _namespaceManager);
			iterator.MoveNext();
			return iterator.Current.Value;
		}

		/// <summary>
		/// Values without a SecurityClass child get class 0.
		/// </summary>
		private int GetSecurityClass(XPathNavigator thisNavigator)
		{
			XPathNodeIterator iterator = thisNavigator.Select("./ns:SecurityClass", _namespaceManager);
			if (iterator.Count == 0)
			{
				return 0;
			}
			iterator.MoveNext();
			return iterator.Current.ValueAsInt;
		}

		private string GetType(XPathNavigator thisNavigator)
		{
			XPathNodeIterator iterator = thisNavigator.Select("./ns:Type", _namespaceManager);
			iterator.MoveNext();
			return iterator.Current.Value;
		}

		/// <summary>
		/// Metric.Parse turns the Unit text into a MeasureType.
		/// </summary>
		private MeasureType GetUnit(XPathNavigator thisNavigator)
		{
			XPathNodeIterator iterator = thisNavigator.Select("./ns:Unit", _namespaceManager);
			iterator.MoveNext();
			return Metric.Parse(iterator.Current.Value);
		}

		private string GetID(XPathNavigator thisNavigator)
		{
			// In debug builds this checks that the node is a Value element, which holds for mode,
			// submode and trigger values alike.
			Debug.Assert(thisNavigator.Name == "Value");
			return thisNavigator.GetAttribute("ID", "");
		}

		/// <summary>
		/// A missing or unparsable IsFixed attribute yields false.
		/// </summary>
		private bool GetIsFixed(XPathNavigator thisNavigator)
		{
			string isFixed = thisNavigator.GetAttribute("IsFixed", "");
			bool b;
			bool.TryParse(isFixed, out b);
			return b;
		}

		/// <summary>
		/// Reads only the first Combine child. Digits is split on "/", and Type is upper-cased so
		/// "dec" matches "DEC".
		/// </summary>
		private bool GetCombiner(XPathNavigator thisNavigator, out string formID, out string[] digits,out string formType)
		{
			formID = null;
			digits = null;
			formType = null;
			XPathNodeIterator iterator = thisNavigator.Select("./ns:Combine", _namespaceManager);
			if (iterator.Count > 0)
			{
				iterator.MoveNext();
				XPathNavigator combinerNavigator = iterator.Current;
				formID = combinerNavigator.GetAttribute("ID", "");
				digits = combinerNavigator.GetAttribute("Digits", "").Split('/');
				formType = combinerNavigator.GetAttribute("Type", "");
				formType = formType.ToUpper();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Rewrites ID or SenderAddress and ignores other Field names. A changed ID is what
		/// PushDataEntityEvent and SecurityOptionIfCondition later see.
		/// </summary>
		private void ChangeEntity(XPathNavigator thisNavigator, DataEntity dataEntity)
		{
			XPathNodeIterator iterator = thisNavigator.Select("ns:ChangeEntity", _namespaceManager);

			string field;
			foreach (XPathNavigator changeEntity in iterator)
			{
				field = changeEntity.GetAttribute("Field", "");
				field = field.ToUpper();
				switch (field)
				{
					case "ID":
						dataEntity.ID = changeEntity.Value; break;

					case "SENDERADDRESS":
						dataEntity.SenderAddress = int.Parse(changeEntity.Value); break;
				}
			}
		}

		/// <summary>
		/// Applies each Calibrate in document order to a running double: raw 250 with SUB 40 then
		/// DIV 10 gives 21. SUBSTITUTION replaces the value outright, unknown operations are
		/// ignored, and the result is always a boxed double.
		/// </summary>
		private object CalibrateValue(XPathNavigator thisNavigator, object value)
		{
			XPathNodeIterator iterator = thisNavigator.Select("ns:Calibrate", _namespaceManager);
			Double returnValue = Convert.ToDouble(value);

			foreach (XPathNavigator calibrate in iterator)
			{
				string operation = calibrate.GetAttribute("Operation", "");
				double operand = double.Parse(calibrate.Value);

				switch (operation.ToUpper())
				{
					case "ADD":
					case "ADDITION":
						returnValue = returnValue + operand; break;

					case "SUB":
					case "SUBTRACT":
						returnValue = returnValue - operand; break;

					case "MUL":
					case "MULTIPLY":
						returnValue = returnValue * operand; break;

					case "DIV":
					case "DIVISION":
						returnValue = returnValue / operand; break;

					case "SUBSTITUTION":
						returnValue = operand; break;
				}
			}
			return returnValue;
		}

		/// <summary>
		/// Every If of the Value is evaluated here, so each needs a numeric Operand and one of the
		/// three operations; any other operation throws. All comparisons use the data as it was on
		/// entry.
		/// </summary>
		private void ChangeEntityIf(XPathNavigator valuesNavigator, DataEntity dataEntity)
		{
			XPathNodeIterator iterator = valuesNavigator.Select("ns:If", _namespaceManager);
			Double data = Convert.ToDouble(dataEntity.Data);

			string operation, operandText;
			double operand;
			foreach (XPathNavigator ifStatement in iterator)
			{
				operation = ifStatement.GetAttribute("Operation", "");
				operandText = ifStatement.GetAttribute("Operand", "");
				operand = double.Parse(operandText);

				switch (operation.ToUpper())
				{
					case "GREATERTHEN":
						if (data > operand)
						{
							ChangeEntity(ifStatement, dataEntity);
						};
						break;

					case "EQUAL":
						if (data == operand)
						{
							ChangeEntity(ifStatement, dataEntity);
						};
						break;

					case "LOWERTHAN":
						if (data < operand)
						{
							ChangeEntity(ifStatement, dataEntity);
						}
						break;
					default:
						throw new ApplicationException("Not implemented condition operation");
				}
			}
		}

		/// <summary>
		/// Unlike ChangeEntityIf, each If sees the value left by earlier Ifs: with raw 10, EQUAL 10
		/// with ADD 5, then EQUAL 15 with ADD 1, gives 16.
		/// </summary>
		private Object CalibrateIfCondition(XPathNavigator valuesNavigator, Object value)
		{
			XPathNodeIterator iterator = valuesNavigator.Select("ns:If", _namespaceManager);
			Double returnValue = Convert.ToDouble(value);

			string operation, operandText;
			double operand;
			foreach (XPathNavigator ifStatement in iterator)
			{
				operation = ifStatement.GetAttribute("Operation", "");
				operandText = ifStatement.GetAttribute("Operand", "");
				operand = double.Parse(operandText);

				switch (operation.ToUpper())
				{
					case "GREATERTHEN":
						if (returnValue > operand)
						{
							returnValue = (double)this.CalibrateValue(ifStatement, returnValue);
						};
						break;
						
					case "EQUAL":
						if (returnValue == operand)
						{
							returnValue = (double)this.CalibrateValue(ifStatement, returnValue);
						};
						break;

					case "LOWERTHAN":
						if (returnValue < operand)
						{
							returnValue = (double)this.CalibrateValue(ifStatement, returnValue);
						}
						break;
					default:
						throw new ApplicationException("Not implemented condition operation");
				}
			}
			return returnValue;
		}

		/// <summary>
		/// Casts data directly to double, which holds because CalibrateValue runs first. Values
		/// equal to a bound pass; falling below any FilterLow or above any FilterHigh rejects.
		/// </summary>
		private bool ApplyFilter(XPathNavigator valuesNavigator,object data)
		{
			double cData = (double)data;
			XPathNodeIterator iterator = valuesNavigator.Select("ns:FilterLow", _namespaceManager);
			foreach (XPathNavigator filter in iterator)
			{
				if (cData < filter.ValueAsDouble)
				{
					return false;
				}
			}

			iterator = valuesNavigator.Select("ns:FilterHigh", _namespaceManager);
			foreach (XPathNavigator filter in iterator)
			{
				if (cData > filter.ValueAsDouble)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Reads the field most significant bit first, so the last index has weight 1: [1,0,1]
		/// gives 5. The result fits in an int for fields of up to 31 bits.
		/// </summary>
		internal static int ConvertToNumeric(BitArray bits)
		{
			int result = 0;
			int power = 0;
			for (int i = bits.Length - 1; i >= 0; i--)
			{
				result += bits.Get(i) ? Convert.ToInt32(Math.Pow(2.0, power)) : 0;
				power++;
			}
			return result;
		}

		/// <summary>
		/// Reads least significant bit first, matching how BitArray lays out raw bytes: [1,1,0]
		/// gives 3 here, where ConvertToNumeric gives 6.
		/// </summary>
		private int ConvertToNumericOfEEPROM(BitArray bits)
		{
			int result = 0;
			int power = 0;
			for (int i = 0; i < bits.Length; i++)
			{
				result += bits.Get(i) ? Convert.ToInt32(Math.Pow(2.0, power)) : 0;
				power++;
			}
			return result;
		}

		/// <summary>
		/// BitArray puts a byte's least significant bit at index 0, so mirroring indexes 0..7 turns
		/// 0x01 into 0x80. A BitArray over the result then reads each byte from its most
		/// significant bit.
		/// </summary>
		private byte[] ReverseByte(byte[] bytes)
		{
			List<byte> reversed = new List<byte>();
			foreach (byte original in bytes)
			{
				byte[] byteData = new byte[1];
				byteData[0] = original;
				
				BitArray bits = new BitArray(byteData);
				for (int i = 0, j = 7; i < j; i++, j--)
				{
					bool temp = bits[i];
					bits[i] = bits[j];
					bits[j] = temp;
				}
				byteData = new byte[1];
				bits.CopyTo(byteData, 0);

				reversed.Add(byteData[0]);
			}
			return reversed.ToArray();
		}

		/// <summary>
		/// Skips 24 bits, the first three bytes, so position 0 is the top bit of the fourth byte.
		/// BitStart 0 and BitEnd 7 return that whole byte, most significant bit first. The bounds
		/// are inclusive, and a position past the data throws from BitArray.Get.
		/// </summary>
		internal static BitArray ExtractBits(int startIndex, int endIndex, byte[] data)
		{
			startIndex += 24;
			endIndex += 24;
			List<bool> extracted = new List<bool>();
			BitArray bits = new BitArray(data);
			for (int i = startIndex; i <= endIndex; i++)
			{
				extracted.Add(bits.Get(i));
			}
			return new BitArray(extracted.ToArray());
		}

		/// <summary>
		/// There is no header offset. If the range runs past the packet, the catch keeps the bits
		/// read so far: an 80-bit packet with range 70..90 yields 10 bits.
		/// </summary>
		private BitArray ExtractBitsOfEEPROMPacket(int startIndex, int endIndex, byte[] data)
		{
			List<bool> extracted = new List<bool>();
			BitArray bits = new BitArray(data);
			try
			{
				for (int i = startIndex; i <= endIndex; i++)
				{
					extracted.Add(bits.Get(i));
				}
			}
			catch (Exception)
			{
				Debug.WriteLine("");
			}
			return new BitArray(extracted.ToArray());
		}

		/// <summary>
		/// Decodes the whole file as UTF-8 and returns it unchanged when it contains both the
		/// opening and closing RS485Protocol tags. Any other content goes to CryptoAES.Decrypt with
		/// a fixed key string.
		/// </summary>
		private byte[] GetBufferProtocolXml(String fileName)
		{
			using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
			{
				byte[] buffer = new byte[fileStream.Length];
				fileStream.Read(buffer, 0, buffer.Length);

				string s = Encoding.UTF8.GetString(buffer);

				if(s.Contains("<RS485Protocol") && s.Contains("</RS485Protocol>"))
				{
					return buffer;
				}
				else
				{
					return CryptoAES.Decrypt(buffer, "PROTOCOL_KEY_PLACEHOLDER");
				}
			}
		}

		/// <summary>
		/// Not gated by CheckDecodable: every whole error-history packet is decoded with the
		/// EEPROMDataFormat layout.
		/// </summary>
		private void _tokenizer_EntireErrorHistoryPacketReceived(object sender, PacketReceivedEventArgs e)
		{
			ParseErrorHistoryPacket(e);
		}

		private void ValidationErrorEventHandler(object sender, ValidationEventArgs e)
		{
			throw new NotImplementedException("Protocol Parsing schema error");
		}
	}
}

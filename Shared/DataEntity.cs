using System;
using System.Collections.Generic;

namespace TalbeNia.Shared
{
    public enum DataEntityType
    {
        NUMERIC,
        BOOLEAN,
        LIST,
        MASK
    }

    /// <summary>
    /// One decoded value of a device
    /// </summary>
    public class DataEntity
    {
        public int SenderAddress;
        public int DestAddress;
        public string ID;
        public string Name;
        public MeasureType Unit;
        public string DeviceType;
        public DateTime TimeStamp;
        public bool IsFixed;
        public int SecurityClass;
        public object Data;
        public int ListValue;
        public DataEntityType Type;

        public DataEntity Clone()
        {
            return (DataEntity)MemberwiseClone();
        }
    }

    /// <summary>
    /// One rule of the rule file, as handed to listeners
    /// </summary>
    public class RuleEntity
    {
        public string Name;
        public Dictionary<string, string> Attributes = new Dictionary<string, string>();
        public Dictionary<string, RuleEntity> ChildRules = new Dictionary<string, RuleEntity>();
        public object Value;

        public RuleEntity(string name)
        {
            Name = name;
        }
    }

    /// <summary>
    /// Unit of a value, as named in the rule file's Unit element
    /// </summary>
    public enum MeasureType
    {
        None,
        Celsius,
        Percent,
        Hertz,
        Ampere,
        Volt,
        Step
    }

    public static class Metric
    {
        /// <summary>
        /// The unit's name, in any case; an empty or unknown name gives None.
        /// </summary>
        public static MeasureType Parse(string unit)
        {
            MeasureType result;
            return Enum.TryParse(unit, true, out result) ? result : MeasureType.None;
        }
    }
}

namespace TalbeNia.View
{
    using System;
    public class WriteEEPROMData
    {
        private int _addr;
        private string _name;
        private byte _value;

        public int Addr
        {
            get
            {
                return _addr;
            }

            set
            {
                _addr = value;
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }

            set
            {
                _name = value;
            }
        }

        public byte Value
        {
            get
            {
                return _value;
            }

            set
            {
                _value = value;
            }
        }

        public WriteEEPROMData()
        {
            _addr = -1;
            _name = String.Empty;
            _value = 0;
        }

        public WriteEEPROMData(int addr, string name, byte value)
        {
            _addr = addr;
            _name = name;
            _value = value;
        }
    }
}

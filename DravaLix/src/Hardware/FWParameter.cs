/*
 * Holds one named parameter: its address string, byte size, long value and a changed flag. It can
 * be built from values, copied from another instance, or read from the current element's Name,
 * Address, Size and Value attributes of an XmlTextReader. ToStringXML writes it back as one
 * self-closing element, padded so the attributes line up in columns.
 */
using System.Xml;

namespace Hardware
{
    public class fwParameter
    {
        public string Address { get; set; }
        public string Name { get; set; }
        public int ByteSize { get; set; }
        public long Value { get; set; }
        public bool flagChanged {get; set;}

        public fwParameter() { }

        public fwParameter(string nm, string addr, int bSize, long value)
        {
            Address = addr;
            Name = nm;
            ByteSize = bSize;
            Value = value;
            flagChanged = false;
        }

        public fwParameter(fwParameter fwp)
        {
            this.Address = fwp.Address;
            this.Name = fwp.Name;
            this.ByteSize = fwp.ByteSize;
            this.Value = fwp.Value;
            flagChanged = fwp.flagChanged;
        }

        public fwParameter(XmlTextReader reader)
        {
            this.Name = reader.GetAttribute("Name");
            this.Address = reader.GetAttribute("Address");
            // int.Parse and long.Parse throw if an attribute is missing or not a number.
            this.ByteSize = int.Parse(reader.GetAttribute("Size"));
            this.Value = long.Parse(reader.GetAttribute("Value"));
            // Values read from XML start marked as changed; values passed to the constructor start
            // unchanged.
            flagChanged = true;
        }

        public override string ToString()
        {
            return "" + Name + " " + Address + " " + ByteSize.ToString() + " " + Value.ToString() + " " + flagChanged.ToString() + " ";
        }

        public string ToStringXML()
        {
            int c = 0;
            string output = "<FWParameter  ";
            output += "Name=\"" + Name + "\" ";
            c = output.Length;
            // Pads to column 53 so Address lines up, and never truncates. For example, Name "Pump"
            // makes 26 characters, so 27 spaces are added.
            for (; c < 53; c++)
                output += " ";
            output += "Address=\"" + Address + "\" ";
            c = output.Length;
            for (; c < 72; c++)
                output += " ";
            output += "Size=\"" + ByteSize.ToString() + "\" ";
            c = output.Length;
            for (; c < 83; c++)
                output += " ";
            output += "Value=\"" + Value.ToString() + "\" ";
            c = output.Length;
            for (; c < 98; c++)
                output += " ";
            output += "/>";
            return output;
        }
    }
}

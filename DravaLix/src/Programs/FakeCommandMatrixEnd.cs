/*
 * Placeholder command that stands for a "MatrixEnd" element in the program XML and holds only a
 * number and a description. Its writer turns any writer exception into false, and its reader swaps
 * missing values for defaults.
 */
using System;
using System.Xml;

namespace Programs
{
    public class FakeCommandMatrixEnd : Command
    {
        public FakeCommandMatrixEnd() { }
        public FakeCommandMatrixEnd(XmlTextReader reader, bool silent)
        {
            ReadXML(reader, silent);
        }
        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("MatrixEnd");

                writer.WriteAttributeString("Nr", cmdNr.ToString(System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Descr", Description);

                writer.WriteEndElement();
                return true;
            }
            catch (Exception)
            { return false; }
        }
        // read XML element
        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            // Missing or unparsable attributes give Nr 0 and an empty Descr instead of an error,
            // so a bare element is accepted.
            try
            { cmdNr = int.Parse(reader.GetAttribute("Nr"), System.Globalization.CultureInfo.InvariantCulture); }
            catch (Exception) { cmdNr = 0; }
            try
            { Description = reader.GetAttribute("Descr"); }
            catch (Exception) { Description = ""; }
            if (Description == null) { Description = ""; }
        }
    }
}

/*
 * Converts data contract objects to and from XML strings with DataContractSerializer; message
 * bodies travel in this form and are rebuilt as the type each receiver subscribed to.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace Brimerel.Xcalibur.Service.Module.ViExtension
{
    public static class DataSerializer
    {
        public static string ToXml(object dataContractToBeSerialized)
        {
            // The serializer is built from the runtime type, so a derived instance keeps its own
            // members; a null argument throws here.
            var dcSerializer = new DataContractSerializer(dataContractToBeSerialized.GetType());
            using (var stream = new StringWriter())
            using (var xmlTextWriter = new XmlTextWriter(stream))
            {
                dcSerializer.WriteObject(xmlTextWriter, dataContractToBeSerialized);
                return stream.ToString();
            }
        }

        public static object FromXml(string xmlDataContract, System.Type dataType)
        {
            var dcSerializer = new DataContractSerializer(dataType);
            using (var stream = new StringReader(xmlDataContract))
            using (var xmlTextReader = new XmlTextReader(stream))
            {
                // DTDs are refused and no external resources are resolved, so input containing a
                // DTD fails to read.
                xmlTextReader.DtdProcessing = DtdProcessing.Prohibit;
                xmlTextReader.XmlResolver = null;
                return dcSerializer.ReadObject(xmlTextReader);
            }
        }
    }
}

/*
 * Shape of the XML read by ParameterService.ReadParameters: a parameters root with repeated
 * parameter elements, each carrying id, label, value and unit text children.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Lorvitor.Datastore.Services
{
    [XmlRoot("parameters")]
    public class XMLParameters
    {
        [XmlElement("parameter")]
        public List<XMLParameter> parameters { get; set; }

    }

    public class XMLParameter
    {
        [XmlElement("id")]
        public string id { get; set; }

        [XmlElement("label")]
        public string label { get; set; }

        [XmlElement("value")]
        public string value { get; set; }


        [XmlElement("unit")]
        public string unit { get; set; }
    }
}

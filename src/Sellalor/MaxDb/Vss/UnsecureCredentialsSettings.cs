/*
 * XML-serializable username and password pair under a credentials root element, both stored as
 * plain strings.
 */
using System;
using System.Xml.Serialization;

namespace Sellalor.MaxDb.Vss
{
    [Serializable]
    [XmlRoot("credentials")]
    public class UnsecureCredentialsSettings
    {
        public UnsecureCredentialsSettings()
        {
        }

        public string Username { get; set; }

        public string Password { get; set; }
    }
}

/*
 * Maps the root of the older XML address book onto objects with XmlSerializer, reading general
 * settings and a list of client entries.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace SSLVPNService.Models.AddressBook.OldAddressBook
{
	[XmlRoot("Ixdator")]
	public class Ixdator
	{
		[XmlElement("General")]
		public General General { get; set; }

		[XmlArray("Clients")]
		[XmlArrayItem("Client")]
		public List<Client> Clients { get; set; }

		[XmlArray("ReporterClients")]
		[XmlArrayItem("ReporterClient")]
		public List<object> ReporterClients { get; set; }

		/// <summary>
		/// Comments, processing instructions and whitespace are skipped and DTDs ignored; the
		/// reader is disposed here, but with default settings the caller's stream stays open.
		/// </summary>
		public static Ixdator FromXml(Stream stream)
		{
			using XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings
			{
				IgnoreComments = true,
				IgnoreProcessingInstructions = true,
				IgnoreWhitespace = true,
				DtdProcessing = DtdProcessing.Ignore
			});
			// Deserialize returns object, hence the cast; malformed XML surfaces as an exception
			// to the caller.
			return (Ixdator)new XmlSerializer(typeof(Ixdator)).Deserialize(reader);
		}
	}
}

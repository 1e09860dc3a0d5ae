/*
 * Defines the XML element shapes of the older address book, which FromIxdator reads to build new
 * entries.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SSLVPNService.Models.AddressBook.OldAddressBook
{
	public class General
	{
		[XmlElement("FileFormatVersion")]
		public int FileFormatVersion { get; set; }

		[XmlElement("EncryptedPassword")]
		public bool EncryptedPassword { get; set; }

		/// <summary>
		/// Copied into EncryptedPasswordSalt of the new address book.
		/// </summary>
		[XmlElement("EPS")]
		public ulong Eps { get; set; }
	}

	public class Client
	{
		[XmlElement("Attributs")]
		public Attributs Attributs { get; set; }

		[XmlElement("Id")]
		public int Id { get; set; }

		[XmlElement("Name")]
		public string Name { get; set; }

		[XmlElement("Comment")]
		public Comment Comment { get; set; }

		[XmlElement("Address")]
		public string Address { get; set; }

		[XmlElement("Login")]
		public string Login { get; set; }

		[XmlElement("Password")]
		public string Password { get; set; }

		/// <summary>
		/// FromIxdator treats only the value 1 as OTP enabled; any other number means disabled.
		/// </summary>
		[XmlElement("OTP")]
		public int Otp { get; set; }
	}

	public class Attributs
	{
		[XmlElement("Attribut")]
		public List<Attribut> Attribut { get; set; }
	}

	public class Attribut
	{
		[XmlElement("Name")]
		public string Name { get; set; }

		[XmlElement("Value")]
		public string Value { get; set; }
	}

	public class Comment
	{
		/// <summary>
		/// Bound to a lowercase "line" element; FromIxdator uses it as the entry description.
		/// </summary>
		[XmlElement("line")]
		public string Line { get; set; }
	}
}

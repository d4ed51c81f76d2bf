using System;

namespace PELRILOR.Web.Mail
{
	/// <summary>
	/// A mail address compatible with ARPA 822.
	/// </summary>
	public class ArpaMailAddress: IMailAddress, ICloneable, IComparable
	{
		/// <summary>
		/// Equality, hashing and ordering all use Address without regard to case; Name never takes
		/// part.
		/// </summary>
		private string name;
		private string address;

		/// <summary>
		/// Construtor.
		/// </summary>
		/// <param name="name">The display name.</param>
		/// <param name="address">The e-mail address.</param>
		/// <exception cref="System.ArgumentNullException">name is null.- or -address is null.</exception>
		public ArpaMailAddress(string name, string address)
		{
			// Both values are forced to ASCII, so other characters become '?'. The address also
			// loses spaces, CR, LF and tab.
			if(name == null)
			{
				throw new ArgumentNullException("name");
			}

			if(address == null)
			{
				throw new ArgumentNullException("address");
			}

			// make sure its ascii.
			this.name = ArpaTextMessage.ToAscii(name);

			// make sure its ascii.
			this.address = ArpaTextMessage.ToAscii(address);

			// remove all spaces from address if possible.
			this.address = RemoveNonHumanReadable(this.address.Replace(" ", ""));
		}

		/// <summary>
		/// Constructs an ArpaMailAddress object.
		/// </summary>
		/// <param name="arpaMailAddress">An ArpaMailAddress object to copy.</param>
		/// <exception cref="System.ArgumentNullException">arpaMailAddress is null.</exception>
		public ArpaMailAddress(ArpaMailAddress arpaMailAddress)
		{
			if(arpaMailAddress == null)
			{
				throw new ArgumentNullException("arpaMailAddress");

			}

			// The source values were normalised when they were set, so they are copied without
			// running ToAscii again.
			this.name = arpaMailAddress.Name;
			this.address = arpaMailAddress.Address;
		}

		/// <summary>
		/// Implements ICloneable::Clone;
		/// </summary>
		/// <returns>A copy of ArpaMailAddress.</returns>
		public virtual object Clone()
		{
			return new ArpaMailAddress(this);
		}

		/// <summary>
		/// Constructs an ArpaMailAddress object.
		/// </summary>
		/// <param name="address">The e-mail address.</param>
		/// <exception cref="System.ArgumentNullException">address is null.</exception>
		public ArpaMailAddress(string address)
		{
			if(address == null)
			{
				throw new ArgumentNullException("address");
			}

			// The empty name makes ToString emit the bare "<address>" form. Unlike the
			// two-argument constructor, this one keeps spaces in the address.
			this.name = String.Empty;

			// make sure its ascii.
			this.address = RemoveNonHumanReadable(ArpaTextMessage.ToAscii(address));
		}

		/// <summary>
		/// Gets or sets the display name.
		/// </summary>
		public string Name
		{
			get
			{
				return this.name;
			}
			set
			{
				if(value == null)
				{
					throw new System.InvalidOperationException("Name");
				}

				// make sure its ascii.
				this.name = ArpaTextMessage.ToAscii(value);
			}
		}

		/// <summary>
		/// Gets or sets the e-mail address.
		/// </summary>
		public string Address
		{
			get
			{
				return this.address;
			}
			set
			{
				if(value == null)
				{
					throw new System.InvalidOperationException("Address");
				}

				this.address = ArpaTextMessage.ToAscii(value.Replace(" ", ""));
				this.address = RemoveNonHumanReadable(this.address);
			}
		}

		/// <summary>
		/// Replaces characters in 'value' that are not human readable characters.
		/// </summary>
		/// <param name="value">A value to remove bad characters from.</param>
		/// <returns>The new value with the bad characters removed.</returns>
		/// <exception cref="System.ArgumentNullException">value is null.</exception>
		protected static string RemoveNonHumanReadable(string value)
		{
			// Only CR, LF and tab are removed; other control characters stay.
			if(value == null)
			{
				throw new ArgumentNullException("value");
			}

			value = value.Replace("\r", "");
			value = value.Replace("\n", "");
			value = value.Replace("\t", "");

			return value;
		}

		/// <summary>
		/// Parses a mail address as described in RFC 822.
		/// </summary>
		/// <param name="value">The value to parse.</param>
		/// <returns>An ArpaMailAddress object.</returns>
		/// <exception cref="System.ArgumentNullException">value is null.</exception>
		/// <exception cref="System.ApplicationException">The value could not be parsed for the following reason.</exception>
		/// <exception cref="System.FormatException">value contains more than two double quotes.</exception>
		public static ArpaMailAddress Parse(string value)
		{
			if(value == null)
			{
				throw new ArgumentNullException("value");
			}

			// remove any bad characters that could be beneath our radar.
			value = RemoveNonHumanReadable(value);

			string displayname = null;
			string address;

			// see if there is a display name.
			if(value.IndexOf("\"") >= 0)
			{
				// Only zero or two double quotes are accepted: one gives ApplicationException,
				// three or more give FormatException.
				int first = value.IndexOf("\"");
				int second = value.IndexOf("\"", first + 1);

				if(second == -1)
				{
					throw new ApplicationException("value cannot be parsed because the end of double quotes could not be located.");
				}

				if(value.IndexOf("\"", second + 1) >= 0)
				{
					throw new FormatException("value cannot be parsed because it contains more than 2 double quotes");
				}

				// Empty quotes give a display name of "", which ToString later treats as no name.
				displayname = value.Substring(first + 1, (second - first) - 1);

				// remove the displayname, closing quote included, from the value.
				value = value.Substring(second + 1);
			}

			// locate an address in this value.
			if(value.IndexOf("<") >= 0)
			{
				// Text before '<' and after '>' is ignored.
				int first = value.IndexOf("<");
				int second = value.IndexOf(">", first + 1);

				if(second == -1)
				{
					throw new ApplicationException("value cannot be parsed because the end of address could not be located.");
				}

				address = value.Substring(first + 1, second - first - 1);

				// A second '<' inside the brackets, as in "<a<b>", is rejected.
				if(address.IndexOf("<", 0) >= 0)
				{
					throw new ApplicationException("value cannot be parsed because the mail address format is invalid.");
				}

			}
			else
			{
				// Without brackets the whole remainder becomes the address. The two-argument
				// constructor then strips its spaces; the one-argument one does not.
				address = value;
			}

			if(displayname == null)
			{
				return (new ArpaMailAddress(address));
			}
			else
			{
				return (new ArpaMailAddress(displayname, address));
			}
		}

		/// <summary>
		/// Equals operator
		/// </summary>
		/// <param name="obj">A value to compare.</param>
		/// <returns>true or false.</returns>
		public override bool Equals(object obj)
		{
			if(!(obj is ArpaMailAddress))
			{
				return false;
			}

			return (this == ((ArpaMailAddress)obj));
		}

		/// <summary>
		/// Gets the hash code for this object.
		/// </summary>
		/// <returns>A hash code that represents this object.</returns>
		public override int GetHashCode()
		{
			// From the address, ignoring case, as == compares.
			return this.Address.ToLower().GetHashCode();
		}

		/// <summary>
		/// Equals operator
		/// </summary>
		/// <param name="lhs">The left hand object.</param>
		/// <param name="rhs">The right hand object.</param>
		/// <returns>true or false.</returns>
		public static bool operator == (ArpaMailAddress lhs, ArpaMailAddress rhs)
		{
			if((object)lhs == null && (object)rhs == null)
			{
				return true;
			}

			if((object)lhs == null || (object)rhs == null)
			{
				return false;
			}

			// Both sides are lower-cased, so addresses that differ only in case are equal;
			// GetHashCode follows the same rule.
			return (lhs.Address.ToLower() == rhs.Address.ToLower());
		}

		/// <summary>
		/// Not equals operator
		/// </summary>
		/// <param name="lhs">The left hand object.</param>
		/// <param name="rhs">The right hand object.</param>
		/// <returns>true or false.</returns>
		public static bool operator != (ArpaMailAddress lhs, ArpaMailAddress rhs)
		{
			// Object.Equals handles null on either side and otherwise reaches Equals, which
			// applies ==.
			return !Object.Equals(lhs, rhs);
		}

		/// <summary>
		/// Converts to ARPA formatted mail address.
		/// </summary>
		/// <returns>An ARPA formatted string.</returns>
		public override string ToString()
		{
			if(this.name == String.Empty)
			{
				return "<" + this.Address + ">";
			}

			return "\"" + this.Name + "\" <" + this.Address + ">";
		}

		/// <summary>
		/// Compares two arpa mail addresses. Sorting order is by address.
		/// </summary>
		/// <param name="obj">The object to compare.</param>
		/// <returns>An integer describing the comparison.</returns>
		/// <exception cref="System.ArgumentNullException">obj is null.</exception>
		public virtual int CompareTo(object obj)
		{
			// Null and any other type both raise this exception. The lower-cased addresses are
			// compared with string.CompareTo, which is culture-sensitive.
			if(!(obj is ArpaMailAddress))
			{
				throw new ArgumentNullException("obj", "obj is not of type IMailAddress");
			}

			ArpaMailAddress ma = (ArpaMailAddress)obj;
			string myaddress = this.Address.ToLower();
			string otheraddress = ma.Address.ToLower();

			return myaddress.CompareTo(otheraddress);
		}
	}
}

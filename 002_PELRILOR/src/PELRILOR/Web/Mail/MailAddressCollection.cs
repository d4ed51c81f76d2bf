using System;
using System.Collections;
using System.Text;

namespace PELRILOR.Web.Mail
{
	/// <summary>
	/// A collection of MailAddress objects.
	/// </summary>
	public class MailAddressCollection: ICloneable
	{
		/// <summary>
		/// Keyed by the lower-cased address, so each address appears at most once, whatever its
		/// case.
		/// </summary>
		private Hashtable addresses;

		/// <summary>
		/// Default constructor
		/// </summary>
		public MailAddressCollection()
		{
			this.addresses = new Hashtable();

		}

		/// <summary>
		/// Adds an IMailAddress object to the ICollection.
		/// </summary>
		/// <param name="mailAddress">The IMailAddress object to add.</param>
		/// <exception cref="System.ArgumentNullException">mailAddress is null.</exception>
		public void Add(IMailAddress mailAddress)
		{
			if(mailAddress == null)
			{
				throw new ArgumentNullException("mailAddress");
			}

			// A clone is stored, so later edits to the caller's object, including its Address,
			// cannot put it out of step with its key.
			IMailAddress newmailaddress = (IMailAddress)mailAddress.Clone();
			// Hashtable.Add throws ArgumentException for a key already present, so adding an
			// address twice fails.
			this.addresses.Add(newmailaddress.Address.ToLower(), newmailaddress);
		}

		/// <summary>
		/// Implements ICloneable::Clone.
		/// </summary>
		/// <returns>A copy of this object.</returns>
		public virtual object Clone()
		{
			return new MailAddressCollection(this);
		}

		/// <summary>
		/// Default constructor.
		/// </summary>
		/// <param name="mailAddressCollection">A MailAddressCollection object to copy.</param>
        public MailAddressCollection(MailAddressCollection mailAddressCollection)
		{
			this.addresses = new Hashtable();

			// Enumeration goes through the snapshot from GetEnumerator, and Add clones each
			// address again, so the copy shares no address objects.
			foreach(IMailAddress ima in mailAddressCollection)
			{
				this.Add(ima);
			}
		}

		/// <summary>
		/// Removes an IMailAddress object from the ICollection
		/// </summary>
		/// <param name="mailAddress">The IMailAddress object to remove.</param>
		/// <exception cref="System.ArgumentNullException">mailAddress is null.</exception>
		public void Remove(IMailAddress mailAddress)
		{
			if(mailAddress == null)
			{
				throw new ArgumentNullException("mailAddress");
			}
			
			// Removing an address that is not present does nothing.
			this.addresses.Remove(mailAddress.Address.ToLower());
		}

		/// <summary>
		/// Gets an IMailAddress in the collection.
		/// </summary>
		/// <param name="mailAddress">The IMailAddress object to get.</param>
		/// <returns>An item in the collection.</returns>
        /// <exception cref="System.ApplicationException">mailAddress does not exist in the collection.</exception>
		public IMailAddress Get(IMailAddress mailAddress)
		{
			// The lookup uses only the address; the stored item is returned, and its Name may
			// differ from the argument's.
			IMailAddress m = (IMailAddress)this.addresses[mailAddress.Address.ToLower()];

			if(m == null)
			{
				throw new System.ApplicationException("mailAddress does not exist in the collection.");
			}

			return (m);
		}

		/// <summary>
		/// Removes all items in the collection.
		/// </summary>
		public void Clear()
		{
			this.addresses.Clear();
		}

		/// <summary>
		/// Whether or not an IMailAddress object is inside the AddressCollection
		/// </summary>
		/// <param name="mailAddress">The mailAddress object to check for.</param>
		/// <returns>true or false.</returns>
		/// <exception cref="System.ArgumentNullException">mailAddress is null.</exception>
		public bool Contains(IMailAddress mailAddress)
		{
			if(mailAddress == null)
			{
				throw new ArgumentNullException("mailAddress");
			}

			return (this.addresses.ContainsKey(mailAddress.Address.ToLower()));
		}

		/// <summary>
		/// Gets the number of items in the AddressCollection.
		/// </summary>
		public int Count
		{
			get
			{
				return this.addresses.Count;
			}
		}

		/// <summary>
		/// Returns an object that can iterate through this list.
		/// </summary>
		/// <returns>An object that implements IEnumerable</returns>
		public IEnumerator GetEnumerator()
		{
			// this is here so we get a copy of the values.
			ArrayList values = new ArrayList();

			// Order follows the Hashtable, not insertion order. The snapshot lets the collection
			// change while a caller is still iterating.
			foreach(DictionaryEntry d in this.addresses)
			{
				values.Add(d.Value);
			}
					
			return (values.GetEnumerator());
		}

		/// <summary>
		/// Copies this object to an array.
		/// </summary>
		/// <param name="array">The array to copy to.</param>
		/// <param name="index">The the position to start copying from in the array.</param>
		public void CopyTo(Array array, int index)
		{
			// The addresses, not the Hashtable's key and value pairs.
			addresses.Values.CopyTo(array, index);
		}

		/// <summary>
		/// Converts the collection to a string representation.
		/// </summary>
		/// <returns>The collection as string.</returns>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();

			foreach(IMailAddress a in this)
			{
				sb = sb.Append("\"" + a.Name + "\"");
				sb = sb.Append(" ");
				sb = sb.Append("<" + a.Address + ">,");
			}

			// remove last ','
			if(sb.Length > 0)
			{
				// Drops the comma after the last entry; an empty collection gives "".
				sb = sb.Remove(sb.Length - 1, 1);
			}

			return (sb.ToString());
		}
	}
}

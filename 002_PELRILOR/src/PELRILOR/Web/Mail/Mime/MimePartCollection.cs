/*
 * Keeps an ordered list of MIME parts insulated from callers. Add and Insert store clones, and the
 * indexer and Get return clones, so changing a part after adding or reading it leaves the stored
 * copy untouched. Duplicates, judged by the parts' Equals, are refused with an exception.
 * Enumeration, CopyTo and ToArray expose the stored objects themselves.
 */
using System;
using System.Collections;

namespace PELRILOR.Web.Mail.Mime
{
	public class MimePartCollection : ICloneable
	{
		System.Collections.ArrayList mimeParts;

		public MimePartCollection()
		{
			mimeParts = new ArrayList();
		}

		public MimePartCollection(MimePartCollection mimePartCollection)
		{
			if( mimePartCollection == null )
				throw new ArgumentNullException("mimePartCollection");

			mimeParts = new ArrayList();

			foreach( MimePart item in mimePartCollection )
				mimeParts.Add(item.Clone());
		}

		public void Add(MimePart mimePart)
		{
			if( mimePart == null )
				throw new ArgumentNullException("mimePart");

			MimePart part = (MimePart) mimePart.Clone();

			// Contains uses the parts' Equals, so for MimePartContent a second part with the same
			// content type is refused whatever its body.
			if( ! mimeParts.Contains(part) )
				mimeParts.Add(part);
			else
				throw new ApplicationException("The mimePart was not added because it already exists in the collection.");
		}

		public void Remove(MimePart mimePart)
		{
			if( mimePart == null )
				throw new ArgumentNullException("mimePart");

			// Removes the first stored part that Equals the argument; nothing happens when none
			// matches.
			mimeParts.Remove(mimePart);
		}

		public MimePart Get(MimePart mimePart)
		{
			int position = mimeParts.IndexOf(mimePart);
			
			if( position >= 0 )
				return (MimePart) ((MimePart) mimeParts[position]).Clone();
			else
				throw new ApplicationException("The requested mimePart does not exist in the collection.");
		}

		/// <summary>
		/// Same as Add but puts the part first, ahead of every part already stored.
		/// </summary>
		public void Insert(MimePart mimePart)
		{
			if( mimePart == null )
				throw new ArgumentNullException("mimePart");


			MimePart part = (MimePart) mimePart.Clone();

			if( ! mimeParts.Contains(part) )
				mimeParts.Insert(0,part );
			else
				throw new ApplicationException("The requested mimePart already exists in the collection.");
		}

		public void Clear()
		{
			mimeParts.Clear();
		}

		public bool Contains(MimePart mimePart)
		{
			if( mimePart == null )
				throw new ArgumentNullException("mimePart");

			return mimeParts.Contains(mimePart);
		}

		public int Count
		{
			get { return mimeParts.Count; }
		}

		public MimePart this[int index]
		{
			get { return (MimePart) ((MimePart) mimeParts[index]).Clone(); }
		}

		public IEnumerator GetEnumerator()
		{
			return mimeParts.GetEnumerator ();
		}

		public void CopyTo(Array array, int index)
		{
			mimeParts.CopyTo(array,index);
		}

		public MimePart[] ToArray()
		{
			return (MimePart[]) mimeParts.ToArray(typeof(MimePart));
		}

		public object Clone()
		{
			return new MimePartCollection (this);
		}
	}
}

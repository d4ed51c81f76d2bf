/*
 * A multipart/alternative part holding several renderings of one content, one per content type,
 * written between its own boundary lines inside the enclosing message. AddContentType wraps data
 * in a MimePartContent delimited by this part's boundary, with text/plain first and the others in
 * the order added. GetContent and RemoveContentType locate a rendering through a probe part with
 * the same content type.
 */
using System;
using System.Collections.Specialized;
using System.Security.Cryptography;
using PELRILOR.Web.Mail.Mime;

namespace PELRILOR.Web.Mail.Mime
{
	/// <summary>
	/// RFC 1521 Message and Attachment Extensions.
	/// </summary>
	public class MultipartAlternative : MimePart
	{
		public const string			TextPlain = "text/plain";
		public const string			TextHtml  = "text/html";
		MimePartCollection	content;
		
		public MultipartAlternative(string boundary, string messageBoundary) : base("multipart/alternative", boundary, messageBoundary)
		{
			content = new MimePartCollection();
			// Replaces the bare type from the base constructor so the header carries the boundary
			// the inner parts use.
			SetContentType("multipart/alternative; boundary=\"" + Boundary + "\"");
		}

		public void AddContentType(string contentType, string data, NameValueCollection headers)
		{
			if( contentType == null )
				throw new ArgumentNullException("contentType");

			if( data == null )
				throw new ArgumentNullException("data");

			// Both boundaries are this part's Boundary, so each inner part opens with "--" +
			// Boundary.
			MimePartContent mimePartContent = new MimePartContent(contentType,Boundary,Boundary,data);

			if( headers != null )
			{
				foreach( string key in headers.AllKeys )
					mimePartContent.Headers.Add(key,headers[key]);
			}

			// Any type starting with text/plain, "text/plain; charset=..." included, goes in
			// front, since alternatives run from plainest to richest; a second part of an existing
			// type throws.
			if( contentType.StartsWith(TextPlain) )
				content.Insert(mimePartContent);
			else
				content.Add(mimePartContent);
		}
		
		public MultipartAlternative(MultipartAlternative multipartAlternative) : base(multipartAlternative)
		{
			if( multipartAlternative == null )
				throw new ArgumentNullException("multipartAlternative");

			content				= (MimePartCollection) multipartAlternative.content.Clone();
		}

		public void RemoveContentType(string contentType)
		{
			if( contentType == null )
				throw new ArgumentNullException("contentType");

			// Matching is on content type alone, so the probe's empty body does not matter; an
			// absent type is ignored.
			content.Remove(new MimePartContent(contentType,Boundary,MessageBoundary,""));
		}

		public string GetContent(string contentType)
		{
			if( contentType == null )
				throw new ArgumentNullException("contentType");

			MimePartContent wanted = new MimePartContent(contentType,Boundary,MessageBoundary,"");
			// Throws ApplicationException when no rendering has exactly this content type.
			MimePartContent found = (MimePartContent) content.Get(wanted);

			return found.Content;
		}

		public override void ToData(ArpaClientStream stream)
		{
			if( stream == null )
				throw new ArgumentNullException("stream");

			base.WriteHeader(stream);

			try
			{				
				foreach( MimePart part in content )
					part.ToData(stream);
				
				// The empty line and "--Boundary--" close the alternatives, after which the
				// enclosing message continues.
				stream.Write("");
				stream.Write(ArpaTextMessage.MakeTransparent(ArpaTextMessage.ToAscii("--" + Boundary + "--")));

			}
			catch( Exception ex )
			{
				throw new ApplicationException("An error occurred while writing data to the stream. " + ex.Message);

			}
		}

		public override object Clone()
		{
			return new MultipartAlternative(this);
		}
	}
}

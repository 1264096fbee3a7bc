/*
 * Builds a relative server URL piece by piece in one StringBuilder. Path components are appended
 * as escaped segments, each prefixed with "/". Query parameters follow, the first after "?" and
 * the rest after "&". A trailing variable part of the query can be marked and later cut off with
 * ClearVariableQuery, so the same base URL can be reused with changing parameters. ToUrl adds a
 * "/lf" prefix, while ToUrlString and ToString return the text as built.
 */
using System;
using System.Text;
using System.Globalization;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
	internal sealed class HttpUrl
	{
		public HttpUrl(String path)
		{
			urlBuilder.Append(path);
			this.InQuery = false;
		}

		public HttpUrl(EntryPath path)
		{
			AddPathComponent(path);
			this.InQuery = false;
		}

		public Boolean InQuery
		{
			get;
			private set;
		}

		public Boolean InVarialbeQuery
		{
			get;
			private set;
		}

		/// <summary>
		/// The normalized path is split on "\" with empty pieces dropped, so "\a\b" adds "/a/b"; a
		/// path with no pieces adds a single "/".
		/// </summary>
		public void AddPathComponent(EntryPath component)
		{
			String s = component.ToString();
			s = EntryPath.Normalize(s);
			// Subcomponents are "\"-delimited
			String[] segments = s.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
			if (segments.Length == 0)
			{
				urlBuilder.Append("/");
			}
			// A "/" inside a segment is turned into "\" first, so it is escaped as %5C and not
			// read as a path separator.
			foreach (String segment in segments)
			{
				// Escape "/" and "." for URI translations
				this.AddPathComponent(segment.Replace('/', '\\'));
			}
		}

		public void AddPathComponent(String component)
		{
			// Components longer than 260 characters are rejected before anything is appended.
			if (component.Length > 260)
				throw new ObnevioRepositoryException(Resources.EIC_INVALID_NAME);
			urlBuilder.Append("/");
			// Dots are encoded as %2e after escaping, because EscapeDataString leaves "."
			// unchanged; "a.txt" becomes "a%2etxt".
			urlBuilder.Append(Uri.EscapeDataString(component).Replace(".", "%2e"));
		}

		public void AddPathComponent(Int32 component)
		{
			AddPathComponent(component.ToString(CultureInfo.InvariantCulture));
		}

		public void AddPathComponent(Guid component)
		{
			AddPathComponent(component.ToString());
		}

		public void InsertQuery(String queryString)
		{
			if (this.InQuery)
			{
				urlBuilder.Append("&");
			}
			else
			{
				urlBuilder.Append("?");
				this.InQuery = true;
			}
			// This overload appends the string unescaped, so the caller must pass an already
			// encoded query.
			urlBuilder.Append(queryString);
		}

		public void InsertQuery(String query, String condition)
		{
			if (this.InQuery)
			{
				urlBuilder.Append("&");
			}
			else
			{
				urlBuilder.Append("?");
				this.InQuery = true;
			}
			urlBuilder.Append(Uri.EscapeDataString(query).Replace(".", "%2e"));
			// A null or empty condition appends only the escaped key, without "=".
			if (!String.IsNullOrEmpty(condition))
			{
				urlBuilder.Append("=");
				urlBuilder.Append(Uri.EscapeDataString(condition).Replace(".", "%2e"));
			}
		}

		public void InsertQuery(String query, Int32 condition)
		{
			this.InsertQuery(query, condition.ToString(CultureInfo.InvariantCulture));
		}

		public void InsertQuery(String query, Guid condition)
		{
			this.InsertQuery(query, condition.ToString());
		}

		public void InsertQuery(String query, Int64 condition)
		{
			this.InsertQuery(query, condition.ToString(CultureInfo.InvariantCulture));
		}

		public void InsertVariableQuery(String queryString)
		{
			// Only the first variable insertion records the builder length and whether a query had
			// already begun; later insertions extend the same variable part.
			if (!this.InVarialbeQuery)
			{
				variableinquery = this.InQuery;
				posOfVariableQuery = urlBuilder.Length;
			}
			this.InVarialbeQuery = true;
			if (this.InQuery)
			{
				urlBuilder.Append("&");
			}
			else
			{
				urlBuilder.Append("?");
				this.InQuery = true;
			}
			urlBuilder.Append(queryString);
		}

		public void InsertVariableQuery(String query, String condition)
		{
			if (!this.InVarialbeQuery)
			{
				variableinquery = this.InQuery;
				posOfVariableQuery = urlBuilder.Length;
			}
			this.InVarialbeQuery = true;
			if (this.InQuery)
			{
				urlBuilder.Append("&");
			}
			else
			{
				urlBuilder.Append("?");
				this.InQuery = true;
			}
			urlBuilder.Append(Uri.EscapeDataString(query).Replace(".", "%2e"));
			if (!String.IsNullOrEmpty(condition))
			{
				urlBuilder.Append("=");
				urlBuilder.Append(Uri.EscapeDataString(condition).Replace(".", "%2e"));
			}
		}

		public void InsertVariableQuery(String query, Int32 condition)
		{
			this.InsertVariableQuery(query, condition.ToString(CultureInfo.InvariantCulture));
		}

		public void InsertVariableQuery(String query, Guid condition)
		{
			this.InsertVariableQuery(query, condition.ToString());
		}

		public void InsertVariableQuery(String query, Int64 condition)
		{
			this.InsertVariableQuery(query, condition.ToString(CultureInfo.InvariantCulture));
		}

		public void ClearVariableQuery()
		{
			if (posOfVariableQuery < 0 || !this.InVarialbeQuery)
			{
				return;
			}
			// Truncates back to the recorded position and restores the earlier query state. For
			// example, "/a?x=1" with a variable "p"=2 becomes "/a?x=1&p=2", and clearing returns
			// it to "/a?x=1", with later parameters again joined by "&".
			urlBuilder.Remove(posOfVariableQuery, urlBuilder.Length - posOfVariableQuery);
			this.InQuery = variableinquery;
			variableinquery = false;
			posOfVariableQuery = -1;
			this.InVarialbeQuery = false;
		}

		public Uri ToUrl()
		{
			return new Uri("/lf" + urlBuilder.ToString(), UriKind.Relative);
		}

		public override string ToString()
		{
			return urlBuilder.ToString();
		}

		public Uri ToUrlString()
		{
			return new Uri(urlBuilder.ToString(), UriKind.Relative);
		}

		// Unescapes each component of the input url string
		public static string EscapeUrl(string url)
		{
			string[] tokens = url.Split(new char[] { '/' });
			string[] tokens2 = new string[tokens.Length];
			for (int x = 0; x < tokens.Length; x++)
			{
				tokens2[x] = System.Uri.UnescapeDataString(tokens[x]);
			}

			return string.Join("/", tokens2);
		}

		private StringBuilder urlBuilder = new StringBuilder(16);
		private Boolean variableinquery = false;
		/// <summary>
		/// A value of -1 means no variable part is marked.
		/// </summary>
		private Int32 posOfVariableQuery = -1;
	}
}

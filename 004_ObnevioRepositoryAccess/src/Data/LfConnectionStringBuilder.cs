/*
 * Builds connection strings that accept only a fixed set of keywords and their aliases, storing
 * each under one canonical name. Text passed to the constructor or to ConnectionString is parsed
 * by a plain DbConnectionStringBuilder. ToCanonicalKeys then copies it key by key, turning the
 * timeout and integrated security text into int and bool. The indexer, ContainsKey and Remove map
 * aliases to canonical names and throw on unknown ones, and most typed properties read and write
 * through the indexer.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;

namespace Obnevio.RepositoryAccess.Data
{
	public sealed class LfConnectionStringBuilder : DbConnectionStringBuilder
	{
		/// <summary>
		/// Each row maps an alias, matched case-insensitively, to the canonical keyword stored in
		/// the builder, and an alias may be the canonical name itself. Example: "server" and "Data
		/// Source" both resolve to "Data Source".
		/// </summary>
		static readonly string[][] VALID_KEYWORDS = new string[][]
		{
			new string[] {"Application Name",       "Application Name"},
			new string[] {"Connect Timeout",        "Connect Timeout"},
			new string[] {"Connection Timeout",     "Connect Timeout"},
			new string[] {"Data Source",            "Data Source"},
			new string[] {"Server",                 "Data Source"},
			new string[] {"Database",               "Database"},
			new string[] {"Repository",             "Database"},
			new string[] {"Integrated Security",    "Integrated Security"},
			new string[] {"Trusted_Connection",     "Integrated Security"},
			new string[] {"User ID",                "User ID"},
			new string[] {"Password",               "Password"},
			new string[] {"Pwd",                    "Password"},
		};

		public LfConnectionStringBuilder()
		{
		}

		public LfConnectionStringBuilder(string connectionString)
		{
			if (connectionString == null)
				throw new ArgumentNullException("connectionString");
			// An empty string leaves the builder with no keys.
			if (connectionString.Length == 0)
				return;
			DbConnectionStringBuilder dbcsb = new DbConnectionStringBuilder();
			dbcsb.ConnectionString = connectionString;
			ToCanonicalKeys(dbcsb);
		}

		/// <summary>
		/// Declared without override, this hides the base property: setting ConnectionString
		/// through a DbConnectionStringBuilder reference stores the text as given, while this
		/// setter keeps only recognised keys under their canonical names.
		/// </summary>
		public string ConnectionString
		{
			get
			{
				return base.ConnectionString;
			}

			set
			{
				if (value == null)
					throw new ArgumentNullException("value");
				DbConnectionStringBuilder dbcsb = new DbConnectionStringBuilder();
				dbcsb.ConnectionString = value;
				ToCanonicalKeys(dbcsb);
			}
		}

		public override bool ContainsKey(string keyword)
		{
			if (keyword == null)
				throw new ArgumentNullException("keyword");
			// Aliases are resolved before the lookup, so ContainsKey("Pwd") checks the stored
			// "Password" key.
			if ((keyword = GetCanonical(keyword)) == null)
				throw new ArgumentException("Unrecognized keyword.");
			return base.ContainsKey(keyword);
		}
		
		public override bool Remove(string keyword)
		{
			if (keyword == null)
				throw new ArgumentNullException("keyword");
			if ((keyword = GetCanonical(keyword)) == null)
				throw new ArgumentException("Unrecognized keyword.");
			return base.Remove(keyword);
		}
		
		/// <summary>
		/// Goes through ContainsKey, so an unknown keyword throws rather than returning false.
		/// </summary>
		public override bool ShouldSerialize(string keyword)
		{
			return this.ContainsKey(keyword);
		}

		public override bool TryGetValue(string keyword, out object value)
		{
			// Unlike the indexer and ContainsKey, a null or unknown keyword gives false here
			// instead of an exception.
			if (keyword == null || (keyword = GetCanonical(keyword)) == null)
			{
				value = null;
				return false;
			}

			return base.TryGetValue(keyword, out value);
		}

		private static string GetCanonical(string alias)
		{
			for (int i=0; i<VALID_KEYWORDS.Length; i++)
			{
				if (String.Equals(alias, VALID_KEYWORDS[i][0], StringComparison.OrdinalIgnoreCase))
					return VALID_KEYWORDS[i][1];
			}
			return null;
		}

		private void ToCanonicalKeys(DbConnectionStringBuilder dbcsb)
		{
			// Clearing first makes a new connection string replace every earlier key rather than
			// merge with it.
			this.Clear();

			foreach (string key in dbcsb.Keys)
			{
				string canon = GetCanonical(key);
				// Keys not in the table, such as Encrypt, are dropped without error.
				if (canon == null)
					continue;
                // Stored values must have the types the indexer setter checks for, so text from
                // the parsed string is converted here; "SSPI" and "yes" read as true, "no" as false,
                // and any other text goes to bool.Parse.
                if (canon == "Integrated Security")
                {
                    string value = (string)dbcsb[key];
                    bool integratedSecurity = String.Equals(value, "SSPI", StringComparison.OrdinalIgnoreCase)
                        || String.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)
                        || (!String.Equals(value, "no", StringComparison.OrdinalIgnoreCase) && bool.Parse(value));
                    this.Add(canon, integratedSecurity);
                }
                else if (canon == "Connect Timeout")
                {
                    string value = (string)dbcsb[key];
                    // Non-numeric timeout text makes int.Parse throw, as does a value outside the
                    // int range.
                    this.Add(canon, int.Parse(value, CultureInfo.InvariantCulture));
                }
                else
                {
                    this.Add(canon, dbcsb[key]);
                }
            }
		}

		public string ApplicationName
		{
			get
			{
				return (string)(this["Application Name"]);
			}
            set
            {
                this["Application Name"] = value;
            }
        }

		public int ConnectTimeout
		{
			get
			{
				// The stored value is already an int, because the indexer setter rejects any other
				// type for this keyword.
				object value = this["Connect Timeout"];
				return Convert.ToInt32(value, CultureInfo.InvariantCulture);
			}
            set
            {
                this["Connect Timeout"] = value;
            }
        }

		public string DataSource
		{
			get
			{
				return (string)(this["Data Source"]);                
			}
            set
            {
                this["Data Source"] = value;
            }
        }

		public string Database
		{
			get
			{
				return (string)(this["Database"]);
                
			}
            set
            {
                this["Database"] = value;
            }
        }

		public bool IntegratedSecurity
		{
			get
			{                    
                object value = this["Integrated Security"];
				return Convert.ToBoolean(value, CultureInfo.InvariantCulture);                
			}
            set
            {
                this["Integrated Security"] = value;
            }
        }

		public string UserID
		{
			get
			{
				return (string)(this["User ID"]);
            }
            set
            {
                this["User ID"] = value;
            }
        }

		public string Password
		{
			get
			{
                object pwdValue;
                // Only Password reads through TryGetValue, so an unset password gives an empty
                // string; the other properties read through the indexer.
                if (this.TryGetValue("Password", out pwdValue))
				    return (string)(pwdValue);
                else
                    return "";
			}
            set
            {
                this["Password"] = value;
            }
        }

		public override object this[string keyword]
		{
			get
			{
				if (keyword == null)
					throw new ArgumentNullException("keyword");
				if ((keyword = GetCanonical(keyword)) == null)
					throw new ArgumentException("Unrecognized keyword.");
				return base[keyword];
			}

			set
			{
				if (keyword == null)
					throw new ArgumentNullException("value");
				if ((keyword = GetCanonical(keyword)) == null)
					throw new ArgumentException("Unrecognized keyword.");
				// The type checks are exact: a long or a string such as "30" is rejected for
				// Connect Timeout, and only a bool is taken for Integrated Security, whichever
				// alias was used.
				Type tval = value.GetType();
				if (keyword == "Integrated Security" && tval != typeof(bool))
					throw new ArgumentException("wrong type of value");
				if (keyword == "Connect Timeout" && tval != typeof(int))
					throw new ArgumentException("wrong type of value");
				base[keyword] = value;
			}
		}
	}
}

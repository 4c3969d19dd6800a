/*
 * Wraps one LDAP binding to a domain, shared by every search and released in Dispose. Searches
 * yield user and computer accounts as SearchResult objects, and the read methods take their
 * attributes from these. The change methods look an account up again by sAMAccountName and write
 * through its DirectoryEntry. A missing integer attribute reads as 0, so an unset lastLogon
 * becomes DateTime.FromFileTime(0).
 */
using System;
using System.DirectoryServices;


namespace watcher
{
	public class ActiveDirectorySupport : IDisposable
	{
		#region Variables
		private DirectoryEntry domainEntry;
		#endregion

		#region Constructor & Dispose
		public ActiveDirectorySupport(string domainName, bool authentication, string userName, string password)
		{
			if(authentication == true)
			{
				domainEntry = new DirectoryEntry("LDAP://" + domainName, userName, password);
			}
			else
			{
				domainEntry = new DirectoryEntry("LDAP://" + domainName);
			}
		}

		public void Dispose()
		{
			domainEntry.Dispose();
		}
		#endregion

		#region Search
		/// <summary>
		/// The returned collection is IDisposable and is left to the caller.
		/// </summary>
		public SearchResultCollection SearchObjectAD()
		{
			// User (805306368) and computer (805306369) accounts
			DirectorySearcher searcher = new DirectorySearcher(domainEntry, "(|(sAMAccountType=805306368)(sAMAccountType=805306369))");
			return searcher.FindAll();
		}

		/// <summary>
		/// FindOne returns the first match, or null when no account has that name.
		/// </summary>
		private SearchResult FindAccount(string sAMAccountName)
		{
			// The searcher stays open: its result's entry binds through it
			DirectorySearcher searcher = new DirectorySearcher(domainEntry, "(sAMAccountName=" + sAMAccountName + ")");
			return searcher.FindOne();
		}

		// Integer and large integer values, 0 when not set
		private long GetValue(SearchResult result, string propertyName)
		{
			if(result.Properties[propertyName].Count == 0)
			{
				return 0;
			}
			// Convert.ToInt64 accepts a stored int or long alike, so one reader serves the flag
			// fields and the 64-bit time fields.
			return Convert.ToInt64(result.Properties[propertyName][0]);
		}
		#endregion

		#region Account Properties
		public int GetsAMAccountType(SearchResult result)
		{
			return (int)GetValue(result, "sAMAccountType");
		}

		public string GetSAMAccount(SearchResult result)
		{
			return result.Properties["sAMAccountName"][0].ToString();
		}

		public bool isDisabled(SearchResult result)
		{
			// ACCOUNTDISABLE
			return (GetValue(result, "userAccountControl") & 0x2) != 0;
		}

		public bool isLocked(SearchResult result)
		{
			return GetValue(result, "lockoutTime") > 0;
		}

		public DateTime ADUserLastLogon(string userName)
		{
			return GetExpiration(FindAccount(userName));
		}

		public DateTime GetExpiration(SearchResult result)
		{
			// An unset lastLogon yields FromFileTime(0), the exact value isLogedToDomain treats as
			// no logon.
			return DateTime.FromFileTime(GetValue(result, "lastLogon"));
		}

		public bool isLogedToDomain(DateTime lastLogon, string userName)
		{
			return lastLogon != DateTime.FromFileTime(0);
		}

		public bool ADUserLogonUntil(DateTime lastLogon, int days)
		{
			// A logon 10 days ago with days 30 gives true; 40 days ago gives false.
			return lastLogon.AddDays(days) > DateTime.Now;
		}
		#endregion

		#region Account Changes
		// Values are written as strings, as LDAP takes them. The entries are not
		// disposed: under Mono, closing their connection just after a change races its reader
		public void DisableAccount(string userName)
		{
			SearchResult result = FindAccount(userName);
			DirectoryEntry entry = result.GetDirectoryEntry();
			// ORs the disable bit into the flags read at search time, so 512 becomes 514 and 4096
			// becomes 4098.
			entry.Properties["userAccountControl"].Value = (GetValue(result, "userAccountControl") | 0x2).ToString();
			entry.CommitChanges();
		}

		public bool UnlockAccount(string userName)
		{
			DirectoryEntry entry = FindAccount(userName).GetDirectoryEntry();
			entry.Properties["lockoutTime"].Value = "0";
			entry.CommitChanges();
			// Always true: a failed commit throws from CommitChanges instead of returning false.
			return true;
		}

		public void ChangePassword(string userName, string password)
		{
			DirectoryEntry entry = FindAccount(userName).GetDirectoryEntry();
			entry.Properties["userPassword"].Value = password;
			entry.CommitChanges();
		}

		public void DeleteObject(string computerName)
		{
			// DeleteTree removes the entry together with any child objects.
			FindAccount(computerName).GetDirectoryEntry().DeleteTree();
		}
		#endregion
	}
}

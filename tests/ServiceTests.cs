/*
 * Drives Service1 through reflection and checks its effects from outside. The constructor runs
 * stubs/start and notes the event log files already present. A test may edit one attribute of
 * adwatcher.xml, calls OnStart, then calls timer_Elapsed once per pass. It reads the results back
 * through ldapsearch, the mail directory and the new event log files. Dispose stops the timer and
 * restores the settings text and the thread culture.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using Xunit;


namespace watcher.Tests
{
	// Each test starts the stand-ins of stubs/ afresh, then runs Service1 on the
	// adwatcher.xml beside watcher.exe: OnStart, then its timer handler for each pass.
	// Needs MONO_EVENTLOG_TYPE=local:DIR (README).
	public class ServiceTests : IDisposable
	{
		#region Variables
		/// <summary>
		/// The settings path is the test assembly path with "watcher.exe" replaced, so it lies
		/// beside the binary.
		/// </summary>
		private static readonly string settingsFile = typeof(Service1).Assembly.Location.Replace("watcher.exe", "adwatcher.xml");
		/// <summary>
		/// A value of "local:/tmp/ev" gives "/tmp/ev/Application".
		/// </summary>
		private static readonly string eventLogDir = Path.Combine(Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE").Substring("local:".Length), "Application");
		/// <summary>
		/// Read once per test instance and written back in Dispose, so a Start edit never leaks
		/// into the next test.
		/// </summary>
		private readonly string originalSettings = File.ReadAllText(settingsFile);
		private readonly CultureInfo originalCulture = Thread.CurrentThread.CurrentCulture;
		/// <summary>
		/// Files present before the test, excluded by EventLogEntries so that only this test's
		/// entries are counted.
		/// </summary>
		private readonly string[] oldEntries;
		private Service1 service;
		#endregion

		#region Helpers
		public ServiceTests()
		{
			string top = Path.GetDirectoryName(settingsFile);
			// Walks up from the binary's folder until one holds stubs/.
			while (Directory.Exists(Path.Combine(top, "stubs")) == false)
			{
				top = Path.GetDirectoryName(top.TrimEnd('/'));
			}
			Assert.Equal(0, Run("bash", Path.Combine(top, "stubs", "start"), null).Item1);
			Directory.CreateDirectory(eventLogDir);
			oldEntries = Directory.GetFiles(eventLogDir, "*.log");
		}

		public void Dispose()
		{
			if (service != null)
			{
				// Stops the timer so that no pass fires after the test has restored its settings.
				Timer().Stop();
			}
			File.WriteAllText(settingsFile, originalSettings);
			Thread.CurrentThread.CurrentCulture = originalCulture;
		}

		private static Tuple<int, string> Run(string fileName, string arguments, string input)
		{
			ProcessStartInfo info = new ProcessStartInfo(fileName, arguments);
			info.UseShellExecute = false;
			info.RedirectStandardInput = true;
			info.RedirectStandardOutput = true;
			using (Process process = Process.Start(info))
			{
				// Writing null writes nothing; closing stdin gives the child end of input.
				process.StandardInput.Write(input);
				process.StandardInput.Close();
				// Output is read to the end before WaitForExit, so a child that fills the pipe
				// cannot block both sides.
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return Tuple.Create(process.ExitCode, output);
			}
		}

		private static string Ldap(string filter)
		{
			// -LLL prints bare LDIF, and only the three attributes the asserts look for are
			// requested.
			return Run("ldapsearch", "-x -LLL -H ldap://localhost:3890 -b dc=example,dc=com " + filter + " userAccountControl lockoutTime lastLogon", null).Item2;
		}

		private static void Lock(string userName)
		{
			// Any nonzero lockoutTime makes isLocked true.
			string change = "dn: cn=" + userName + ",dc=example,dc=com\nchangetype: modify\nreplace: lockoutTime\nlockoutTime: 134000000000000000\n";
			Assert.Equal(0, Run("ldapmodify", "-x -H ldap://localhost:3890 -D cn=admin,dc=example,dc=com -w secret", change).Item1);
		}

		// The %days% and %lastlogon% part of a message, from the account's lastLogon
		private static string Idle(string userName)
		{
			string line = Ldap("(sAMAccountName=" + userName + ")").Split('\n').First(l => l.StartsWith("lastLogon: "));
			DateTime lastLogon = DateTime.FromFileTime(Convert.ToInt64(line.Substring("lastLogon: ".Length)));
			// Built the way the messages are, in the current culture: 45.7 days since the last
			// logon gives "for 45 days".
			return "for " + Math.Floor((DateTime.Now - lastLogon).TotalDays) + " days, last logon " + lastLogon + ".";
		}

		private static string[] Mails()
		{
			return Directory.GetFiles("/tmp/adwatcher/mail/new").Select(File.ReadAllText).ToArray();
		}

		private string[] EventLogEntries()
		{
			// Ordered by the numeric file name, so 10 follows 9; each file's last line is kept
			// with its NUL padding trimmed.
			return Directory.GetFiles(eventLogDir, "*.log").Except(oldEntries)
				.OrderBy(f => Convert.ToInt32(Path.GetFileNameWithoutExtension(f)))
				.Select(f => File.ReadAllLines(f).Last().TrimEnd('\0')).ToArray();
		}

		// Edits one attribute of a configSections section, then starts the service
		private void Start(string section, string attribute, string value)
		{
			// A null section starts the service on the settings file unchanged.
			if (section != null)
			{
				XmlDocument document = new XmlDocument();
				document.Load(settingsFile);
				((XmlElement)document.SelectSingleNode("//adwatcher/configSections/section[@name='" + section + "']")).SetAttribute(attribute, value);
				document.Save(settingsFile);
			}
			service = new Service1();
			// OnStart is not public, so it is called through Invoke with an empty argument array.
			Invoke("OnStart", new object[] { new string[0] });
		}

		private void Invoke(string method, object[] args)
		{
			typeof(Service1).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);
		}

		private void Pass()
		{
			// Runs one pass synchronously on the test thread, with a null sender and null event
			// arguments.
			Invoke("timer_Elapsed", new object[] { null, null });
		}

		private System.Timers.Timer Timer()
		{
			return (System.Timers.Timer)typeof(Service1).GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
		}
		#endregion

		[Fact]
		public void StartAndStopAreLogged()
		{
			Start(null, null, null);
			Assert.Equal(new[] { "Active Directory Watcher Started" }, EventLogEntries());
			Invoke("OnStop", new object[0]);
			Assert.Equal("Active Directory Watcher Stoped", EventLogEntries().Last());
		}

		[Fact]
		public void WatchingGoesOnWhenTheDomainIsDown()
		{
			Start(null, null, null);
			// Stops the LDAP server and waits until its pid file is gone, so the pass meets a
			// domain that is down.
			Assert.Equal(0, Run("bash", "-c \"kill $(cat /tmp/adwatcher/slapd.pid); while [ -e /tmp/adwatcher/slapd.pid ]; do sleep 0.1; done\"", null).Item1);
			Pass();

			// The start entry plus one entry from the failed pass, and the timer must still be
			// running.
			Assert.Equal(2, EventLogEntries().Length);
			Assert.True(Timer().Enabled);
		}

		[Theory]
		[InlineData("sv-SE", "true", "512")]
		[InlineData("sv-SE", "false", "514")]
		// Never and the days read the same in a culture with other dates and a decimal point
		[InlineData("en-US", "true", "512")]
		public void IdleUsersAreDisabledAndMailed(string culture, string notloged, string newhireControl)
		{
			// Set before Idle, so the expected text and the service format numbers and dates in
			// the same culture.
			Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
			string idle = Idle("olduser");
			Start("disableAccount", "notloged", notloged);
			Pass();

			string body = "The account olduser was disabled: no logon " + idle;
			// 514 is 512 with the disable bit set.
			Assert.Contains("userAccountControl: 514", Ldap("(sAMAccountName=olduser)"));
			Assert.Contains(body, EventLogEntries());
			Assert.Contains(Mails(), m => m.Contains("To: admin@example.com, helpdesk@example.com") && m.Contains("Subject: Account olduser is disabled") && m.Contains(body));
			// Within the limit and excluded
			Assert.Contains("userAccountControl: 512", Ldap("(sAMAccountName=jsmith)"));
			Assert.Contains("userAccountControl: 512", Ldap("(sAMAccountName=svcbackup)"));
			// Never logged on: kept when notloged is true
			Assert.Contains("userAccountControl: " + newhireControl, Ldap("(sAMAccountName=newhire)"));
			// With notloged false, newhire is disabled and its mail shows N/A for both values.
			Assert.Equal(notloged == "false", Mails().Any(m => m.Contains("The account newhire was disabled: no logon for N/A days, last logon N/A.")));
		}

		[Fact]
		public void NewlyLockedAccountIsUnlockedAndReset()
		{
			// Locked before the first pass: left alone
			Lock("newhire");
			Start(null, null, null);
			Pass();
			Lock("jsmith");
			Pass();

			// newhire stays locked because it was already locked when the first pass ran.
			Assert.DoesNotContain("lockoutTime: 0", Ldap("(sAMAccountName=newhire)"));
			Assert.Contains("lockoutTime: 0", Ldap("(sAMAccountName=jsmith)"));
			// Reset with type 1 to the password of adwatcher.xml
			Assert.Equal(0, Run("ldapwhoami", "-x -H ldap://localhost:3890 -D cn=jsmith,dc=example,dc=com -w Welcome1", null).Item1);
			string[] mails = Mails();
			Assert.Contains(mails, m => m.Contains("Subject: Account jsmith is locked") && m.Contains("The account jsmith was locked out."));
			Assert.Contains(mails, m => m.Contains("Subject: Account jsmith is unlocked") && m.Contains("The account jsmith was unlocked."));
			Assert.Contains(mails, m => m.Contains("Subject: Password of jsmith is reset") && m.Contains("The password of jsmith was reset."));
			Assert.DoesNotContain(mails, m => m.Contains("newhire was"));
		}

		[Theory]
		[InlineData("1", "userAccountControl: 4098")]
		[InlineData("2", "")]
		public void IdleComputerIsDisabledOrDeleted(string type, string oldComputer)
		{
			// Taken before the pass, since deleting the computer with type 2 would leave no
			// lastLogon to read.
			string idle = Idle("PC-OLD$");
			Start("computerAccount", "type", type);
			Pass();

			string body = "The computer PC-OLD$ has not logged on " + idle;
			// Type 1 sets the disable bit (4096 becomes 4098); type 2 deletes the object, so no
			// line is found and the result is empty.
			Assert.Equal(oldComputer, Ldap("(sAMAccountName=PC-OLD$)").Split('\n').FirstOrDefault(l => l.StartsWith("userAccountControl")) ?? "");
			Assert.Contains(body, EventLogEntries());
			Assert.Contains(Mails(), m => m.Contains("Subject: Computer PC-OLD$ is idle") && m.Contains(body));
			Assert.Contains("userAccountControl: 4096", Ldap("(sAMAccountName=PC-RECENT$)"));
			Assert.Contains("userAccountControl: 4096", Ldap("(sAMAccountName=PC-KEEP$)"));
			Assert.DoesNotContain(Mails(), m => m.Contains("PC-KEEP$") || m.Contains("PC-RECENT$"));
		}
	}
}

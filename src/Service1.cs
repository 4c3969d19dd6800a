using System;
using System.Collections;
using System.Configuration.Install;
using System.Net.Mail;
using System.Net;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.DirectoryServices;
using System.Diagnostics;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Text;
using System.Timers;
using System.Xml;
using System.IO;


namespace watcher
{
	/// <summary>
	/// Windows service that scans the directory on a 60-second timer. It unlocks or resets locked
	/// users, disables users idle past a limit, and disables or deletes idle computers, as set in
	/// adwatcher.xml.
	/// </summary>
	public class Service1 : System.ServiceProcess.ServiceBase
	{
		#region Variables
		private System.ComponentModel.IContainer components;
		private System.Timers.Timer timer;
		private ActiveDirectorySupport adSupport;

		// Variables for lockedAccount
		private bool accountLockedEnabled;
		private bool accountUnlockedEnabled;
		private bool accountResetPassword;
		/// <summary>
		/// 1 = configured password, 2 = user name, 3 = empty string.
		/// </summary>
		private int accountResetType;
		private string accountPassword;
		// Mail and Logging
		private bool accountMail;
		private bool accountLog;

		// Variables for disableAccount
		private bool disabledDisable;
		private bool disabledEnable;
		private string disabledDays;
		private bool disabledMail;
		private bool disabledLog;
		private bool disabledExclude;
		private bool disabledNotLoged;

		// Variables for computerAccount
		private bool computerDisable;
		private bool computerEnable;
		private bool computerExclude;
		/// <summary>
		/// 1 = disable, 2 = delete.
		/// </summary>
		private int computerType;
		private string computerDays;
		private bool computerMail;
		private bool computerLog;

		// Mail account settings
		private string mailAccount;
		private string mailAddress;
		private string mailSMTP;
		private bool mailAuthentication;
		private string mailUser;
		private string mailPassword;
		// Message settings for lockedAccount
		private string msgLockedSubject;
		private string msgLockedBody;
		// Message settings for unlocked account
		private string msgUnlockedSubject;
		private string msgUnlockedBody;
		// Message settings for disabled account
		private string msgDisabledSubject;
		private string msgDisabledBody;
		
		// Message settings for reset password for lockedAccount
		private string msgChangeSubject;
		private string msgChangeBody;

		// Message setting for computerAccount
		private string msgComputerSubject;
		private string msgComputerBody;

		// Domain Connection Settings
		private string domainName;
		private bool domainAuthentication;
		private string domainUserName;
		private string domainPassword;


		/// <summary>
		/// Names of locked accounts already handled in the current lockout.
		/// </summary>
		private ArrayList userList = new ArrayList();
		private ArrayList addressBook = new ArrayList();
		private ArrayList userExclude = new ArrayList();
		private ArrayList computerExcludes = new ArrayList();
		/// <summary>
		/// True until the first complete pass; see timer_Elapsed.
		/// </summary>
		private bool firstTime = true;
		#endregion

		#region Constructor & Service Methods
		public Service1()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		// The main entry point for the process
		static void Main()
		{
			System.ServiceProcess.ServiceBase.Run(new Service1());
		}
		
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support
		/// </summary>
		private void InitializeComponent()
		{
			this.timer = new System.Timers.Timer();
			((System.ComponentModel.ISupportInitialize)(this.timer)).BeginInit();
			// 
			// timer
			// 
			this.timer.Enabled = true;
			this.timer.Interval = 60000;
			this.timer.Elapsed += new System.Timers.ElapsedEventHandler(this.timer_Elapsed);
			// 
			// Service1
			// 
			this.components = new System.ComponentModel.Container();
			this.CanShutdown = true;
			this.ServiceName = "ADwatcher";
			((System.ComponentModel.ISupportInitialize)(this.timer)).EndInit();
		}
		#endregion

		/// <summary>
		/// The settings loaders run before ActiveDirectorySupport is created, because its
		/// constructor takes the domain fields they fill.
		/// </summary>
		protected override void OnStart(string[] args)
		{
			string ConfigurationFilePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
			// The path is derived from the executable location. For example, C:\svc\watcher.exe
			// gives C:\svc\adwatcher.xml. Replace is case-sensitive, so a renamed executable
			// leaves the path pointing at the executable itself.
			ConfigurationFilePath = ConfigurationFilePath.Replace("watcher.exe", "adwatcher.xml");
			// Load Settings-
			XMLLoadSettings(ConfigurationFilePath, "//adwatcher/configSections");
			// Load Mail server
			XMLLoadMailServer(ConfigurationFilePath, "//adwatcher/mailServer");
			// Load Messages-
			XMLLoadMessages(ConfigurationFilePath, "//adwatcher/messages");
			// Load AddressBook-
			XMLLoadAddressBook(ConfigurationFilePath, "//adwatcher/addressBook");
			// Load Domain settings-
			XMLLoadDomain(ConfigurationFilePath, "//adwatcher/domainConnect");
			// Load Exclude List-
			XMLLoadAccount(ConfigurationFilePath, "//adwatcher/exclude/account");
			XMLLoadComputer(ConfigurationFilePath, "//adwatcher/exclude/computer");
			// Create Active Directory instance-
			adSupport = new ActiveDirectorySupport(domainName, domainAuthentication, domainUserName, domainPassword);
			// Logging
			EventLog.WriteEntry("Active Directory Watcher Started");
		}

		protected override void OnStop()
		{
			adSupport.Dispose();
			this.Dispose();
			EventLog.WriteEntry("Active Directory Watcher Stoped");
		}
		#endregion

		#region XML Settings
		private void XMLLoadSettings(string fileName, string rootName)
		{
			XmlDocument document = new XmlDocument();
			
			// Only a missing file is caught. A malformed file, a missing attribute, a bad boolean
			// or number, or a failed decrypt propagates out of OnStart and stops the service from
			// starting.
			try
			{
				document.Load(fileName);
				XmlNodeList nodes = document.SelectNodes(rootName+"/section");

				foreach(XmlNode node in nodes)
				{
					// A section without a name attribute makes Attributes["name"] null and throws.
					if(node.Attributes["name"].InnerText == "lockedAccount")
					{
						// Read Locked Account settings from configuration file
						accountLockedEnabled = Convert.ToBoolean(node.Attributes["enabled"].InnerText);
						// unlock, reset and type are required only when the section is enabled.
						if(accountLockedEnabled == true)
						{
							accountUnlockedEnabled = Convert.ToBoolean(node.Attributes["unlock"].InnerText);
							accountResetPassword = Convert.ToBoolean(node.Attributes["reset"].InnerText);
							if(accountResetPassword == true)
							{
								accountResetType = Convert.ToInt32(node.Attributes["type"].InnerText);
								if(accountResetType == 1)
								{
									// Read only for reset type 1, which is the only type that uses
									// accountPassword. The value must have been made by
									// EncDec.Encrypt with this same literal.
									accountPassword = EncDec.Decrypt(node.Attributes["password"].InnerText, "KEY_PLACEHOLDER");
								}
							}
						}
						// email and log are read even when the section is disabled, so a
						// lockedAccount section must always carry them.
						accountMail = Convert.ToBoolean(node.Attributes["email"].InnerText);
						accountLog = Convert.ToBoolean(node.Attributes["log"].InnerText);
					}
					
					if(node.Attributes["name"].InnerText == "disableAccount")
					{
						// Read Disabled Account settings from configuration file
						disabledDisable = Convert.ToBoolean(node.Attributes["enabled"].InnerText);
						if(disabledDisable == true)
						{
							disabledEnable = Convert.ToBoolean(node.Attributes["disabled"].InnerText);
							// days is read only when disabled is true, and the only parse of
							// disabledDays is guarded by the same flag.
							if(disabledEnable == true)
								disabledDays = node.Attributes["days"].InnerText;

							disabledExclude = Convert.ToBoolean(node.Attributes["exclude"].InnerText);
							disabledNotLoged = Convert.ToBoolean(node.Attributes["notloged"].InnerText);
							disabledMail = Convert.ToBoolean(node.Attributes["email"].InnerText);
							disabledLog = Convert.ToBoolean(node.Attributes["log"].InnerText);
						}
					}

					if(node.Attributes["name"].InnerText == "computerAccount")
					{
						// Read Computer Account settings from configuration file
						computerDisable = Convert.ToBoolean(node.Attributes["enabled"].InnerText);
						if(computerDisable == true)
						{
							computerEnable = Convert.ToBoolean(node.Attributes["computer"].InnerText);
							if(computerEnable == true)
							{
								computerType = Convert.ToInt32(node.Attributes["type"].InnerText);
								computerExclude = Convert.ToBoolean(node.Attributes["exclude"].InnerText);
								computerDays = node.Attributes["days"].InnerText;
								computerMail = Convert.ToBoolean(node.Attributes["email"].InnerText);
								computerLog = Convert.ToBoolean(node.Attributes["log"].InnerText);
							}
						}
					}
				}
			}
			catch (FileNotFoundException e)
			{
				// Configuration file not found.
				EventLog.WriteEntry(e.Message);
			}
		}
		
		private void XMLLoadMailServer(string fileName, string root)
		{
			XmlDocument document = new XmlDocument();

			try
			{
				document.Load(fileName);
				XmlNodeList nodes = document.SelectNodes(root + "/server");

				foreach(XmlNode node in nodes)
				{
					if(node.Attributes["name"].InnerText == "smtp")
					{
						mailAccount = node.Attributes["account"].InnerText;
						mailAddress = node.Attributes["email"].InnerText;
						mailSMTP = node.Attributes["smtp"].InnerText;
						mailAuthentication = Convert.ToBoolean(node.Attributes["authentication"].InnerText);

						if(mailAuthentication == true)
						{
							mailUser = node.Attributes["userName"].InnerText; 
							// The SMTP password is decrypted with the account attribute as its
							// password, so changing that attribute requires encrypting the
							// password again.
							mailPassword = EncDec.Decrypt(node.Attributes["password"].InnerText, mailAccount);
						}
					}
				}
			}
			catch (FileNotFoundException e)
			{
				// Configuration file not found.
				EventLog.WriteEntry(e.Message);
			}
		}
		
		private void XMLLoadMessages(string fileName, string root)
		{
			XmlDocument document = new XmlDocument();

			try
			{
				document.Load(fileName);
				// The element path becomes //adwatcher/messages/messages, so each message element
				// is nested inside a second messages element.
				XmlNodeList nodes = document.SelectNodes(root+"/messages");

				foreach(XmlNode node in nodes)
				{
					if(node.Attributes["name"].InnerText == "locked")
					{
						msgLockedSubject = node.Attributes["subject"].InnerText;
						msgLockedBody = node.Attributes["body"].InnerText;
					}
					
					if(node.Attributes["name"].InnerText == "unlocked")
					{
						msgUnlockedSubject = node.Attributes["subject"].InnerText;
						msgUnlockedBody = node.Attributes["body"].InnerText;
					}
					
					if(node.Attributes["name"].InnerText == "disabled")
					{
						msgDisabledSubject = node.Attributes["subject"].InnerText;
						msgDisabledBody = node.Attributes["body"].InnerText;
					}

					if(node.Attributes["name"].InnerText == "change")
					{
						msgChangeSubject = node.Attributes["subject"].InnerText;
						msgChangeBody = node.Attributes["body"].InnerText;
					}

					if(node.Attributes["name"].InnerText == "computer")
					{
						msgComputerSubject = node.Attributes["subject"].InnerText;
						msgComputerBody = node.Attributes["body"].InnerText;
					}
				}
			}
			catch (FileNotFoundException e)
			{
				// Configuration file not found.
				EventLog.WriteEntry(e.Message);
			}
		}
		
		private void XMLLoadAddressBook(string fileName, string rootName)
		{
			XmlDocument document = new XmlDocument();

			try
			{
				document.Load(fileName);
				XmlNodeList nodes = document.SelectNodes(rootName + "/account"); 

				foreach (XmlNode node in nodes)
				{
					// Every entry becomes a recipient. SmtpClient.Send throws when there are none,
					// so an empty address book with mail enabled aborts the action that follows
					// the mail.
					addressBook.Add(node.Attributes["email"].InnerText);
				}
			}
			catch (FileNotFoundException e)
			{
				// Configuration file not found.
				EventLog.WriteEntry(e.Message);
			}
		}
		
		private void XMLLoadDomain(string fileName, string root)
		{
			XmlDocument document = new XmlDocument();

			try
			{
				document.Load(fileName);
				XmlNodeList nodes = document.SelectNodes(root + "/domain");

				// With several domain elements, the last one wins.
				foreach(XmlNode node in nodes)
				{
					domainName = node.Attributes["name"].InnerText;
						
					domainAuthentication = Convert.ToBoolean(node.Attributes["authentication"].InnerText);
					if(domainAuthentication == true)
					{
						domainUserName = node.Attributes["userName"].InnerText;
						// The domain password is decrypted with the domain name as its password,
						// so renaming the domain in the file requires encrypting it again.
						domainPassword = EncDec.Decrypt(node.Attributes["password"].InnerText, domainName);
					}
				}
			}
			catch (FileNotFoundException e)
			{
				// Configuration file not found.
				EventLog.WriteEntry(e.Message);
			}
		}
		
		private void XMLLoadAccount(string fileName, string rootName)
		{
			XmlDocument document = new XmlDocument();

			try
			{
				document.Load(fileName);
				XmlNodeList nodes = document.SelectNodes("//adwatcher/exclude/account"); 

				foreach (XmlNode node in nodes)
				{
					// Entries are appended, so each call adds to whatever is already in the list.
					userExclude.Add(node.Attributes["logonName"].InnerText);
				}
			}
			catch (FileNotFoundException e)
			{
				// Configuration file not found.
				EventLog.WriteEntry(e.Message);
			}
		}

		private void XMLLoadComputer(string fileName, string rootName)
		{
			XmlDocument document = new XmlDocument();

			try
			{
				document.Load(fileName);
				XmlNodeList nodes = document.SelectNodes("//adwatcher/exclude/computer"); 

				foreach (XmlNode node in nodes)
				{
					computerExcludes.Add(node.Attributes["logonName"].InnerText);
				}
			}
			catch (FileNotFoundException e)
			{
				// Configuration file not found.
				EventLog.WriteEntry(e.Message);
			}
		}
		#endregion

		#region Elapsed
	
		private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			// The timer is stopped for the whole pass so that a directory search that runs longer
			// than the interval cannot start a second, overlapping pass on another thread.
			timer.Stop();
			try
			{
				using (SearchResultCollection results = adSupport.SearchObjectAD())
				{
					foreach (SearchResult result in results)
					{
						// Only the two account types routed here are processed. Every other object
						// returned by the search is skipped.
						switch(adSupport.GetsAMAccountType(result))
						{
							case 805306368:
								sAMAccountUser(result);
								break;
							case 805306369:
								sComputerAccount(result);
								break;
						}
					}
				}
				// Cleared only after a pass runs to the end without throwing. Until then, locked
				// accounts are recorded in userList but not acted on, so accounts already locked
				// when the service starts are never unlocked or reset.
				firstTime = false;
			}
			catch (Exception excep)
			{
				// Domain not reached: try again on the next pass
				EventLog.WriteEntry(excep.Message);
			}
			// Restarted outside the try so that polling resumes after a failed pass as well as a
			// good one.
			timer.Start();
		}

		/// <summary>
		/// Handles one user object. Every exception is logged so that one bad account does not end
		/// the pass.
		/// </summary>
		private void sAMAccountUser(SearchResult result)
		{
			string userName = null;
			bool userDisabled = false;
			bool userLocked = false;
			try
			{
				userName = adSupport.GetSAMAccount(result);
				userDisabled = adSupport.isDisabled(result);
				userLocked = adSupport.isLocked(result);

				// The last logon date feeds both the idle-days check and the %lastlogon% text.
				DateTime logonDateTime = adSupport.ADUserLastLogon(userName);
				adSupport.isLogedToDomain(logonDateTime, userName);
					
				if(userDisabled == false)
				{
					if((disabledDisable == true) && (disabledEnable == true))
					{
						if(adSupport.ADUserLogonUntil(logonDateTime, Convert.ToInt32(disabledDays)) == false)
						{
							DateTime dtNow = DateTime.Now;
							TimeSpan ts = dtNow - logonDateTime;

							string expirationDate = null;
							string[] expiration = new String[2];
							char[] splitter = {',', '.'};
							// Splitting on both ',' and '.' keeps only the whole days whatever
							// decimal separator the current culture uses. For example, 45.73 or
							// "45,73" gives "45". A whole value such as 45 has no separator and is
							// kept as is.
							expiration = ts.TotalDays.ToString().Split(splitter);
							expirationDate = logonDateTime.ToString();
							// When isLogedToDomain returns false, both the %days% and %lastlogon%
							// placeholders are filled with "N/A".
							if(adSupport.isLogedToDomain(logonDateTime, userName) == false)
							{
								expiration[0] = "N/A";
								expirationDate = "N/A";
							}

							// msgDisabledBody is null when no "disabled" message was loaded.
							// Replace then throws before DisableAccount, and the outer catch only
							// logs it.
							string msgBodyDisabled = msgDisabledBody.Replace("%username%",userName).Replace("%days%", expiration[0]).Replace("%lastlogon%", expirationDate);
							// When notloged is false, every stale account is disabled. When it is
							// true, only accounts for which isLogedToDomain returns true are
							// disabled.
							if(disabledNotLoged == false)
							{
								if(disabledExclude == true)
								{
									// ArrayList.Contains uses string equality, so exclusion
									// entries must match the account name exactly, including case.
									if (userExclude.Contains(userName) == false)
									{
										if(disabledLog == true)
										{
											EventLog.WriteEntry(msgBodyDisabled);
										}
										if(disabledMail == true)
										{
											MessageDisabled(userName, msgBodyDisabled);
										}
										adSupport.DisableAccount(userName);
									}
								}
								else
								{
									if(disabledLog == true)
									{
										EventLog.WriteEntry(msgBodyDisabled);
									}
									if(disabledMail == true)
									{
										MessageDisabled(userName, msgBodyDisabled);
									}
									adSupport.DisableAccount(userName);
								}
							}
							else if(adSupport.isLogedToDomain(logonDateTime, userName) == true)
							{
								if(disabledExclude == true)
								{
									if (userExclude.Contains(userName) == false)
									{
										if(disabledLog == true)
										{
											EventLog.WriteEntry(msgBodyDisabled);
										}
										if(disabledMail == true)
										{
											MessageDisabled(userName, msgBodyDisabled);
										}
										adSupport.DisableAccount(userName);
									}
								}
								else
								{
									if(disabledLog == true)
									{
										EventLog.WriteEntry(msgBodyDisabled);
									}
									if(disabledMail == true)
									{
										MessageDisabled(userName, msgBodyDisabled);
									}
									adSupport.DisableAccount(userName);
								}
							}
						}
					}
					// Nested under the not-disabled check, so disabled accounts are never unlocked
					// or reset. userDisabled was read before any disable in this pass, so an
					// account disabled just above is still handled here.
					if (userLocked == true)
					{
						string msgBodyLocked = msgLockedBody.Replace("%username%",userName);
						string msgBodyUnlocked = msgUnlockedBody.Replace("%username%",userName);

						// userList makes each lockout handled once. The name is added before any
						// mail, unlock or reset is tried, so if one of those throws, the account
						// is not retried while it stays locked.
						if (userList.Contains(userName) == false)
						{
							userList.Add(userName);
							if ((firstTime == false) && (accountLockedEnabled == true))
							{
								if (accountUnlockedEnabled == true)
								{
									if (accountMail == true)
									{
										MessageLocked(userName, msgBodyLocked);		
									}
										
									if(accountLog == true)
									{
										EventLog.WriteEntry(msgBodyLocked);
									}
										
									// The unlocked message goes out only when UnlockAccount
									// reports success.
									if(adSupport.UnlockAccount(userName) == true)
									{
										if (accountMail == true)
										{
											MessageUnlocked(userName, msgBodyUnlocked);
										}
											
										if(accountLog == true)
										{
											EventLog.WriteEntry(msgBodyUnlocked);
										}
									}
								}

								// The reset runs whether or not unlocking is enabled, under the
								// same first-pass and enabled checks.
								if (accountResetPassword == true)
								{
									string msgBodyChange = msgChangeBody.Replace("%username%",userName);

									try
									{
										// Type 1 sets the configured password, type 2 sets the
										// user name, type 3 sets an empty string. Other values
										// change nothing and send no message.
										switch (accountResetType)
										{
											case 1:
												adSupport.ChangePassword(userName, accountPassword);
												if (accountMail == true)
												{
													MessageChange(userName, msgBodyChange);
												}
											
												if(accountLog == true)
												{
													EventLog.WriteEntry(msgBodyChange);
												}
												break;
											case 2:
												adSupport.ChangePassword(userName, userName);
												if (accountMail == true)
												{
													MessageChange(userName, msgBodyChange);
												}
											
												if(accountLog == true)
												{
													EventLog.WriteEntry(msgBodyChange);
												}
												break;
											case 3:
												adSupport.ChangePassword(userName, "");
												if (accountMail == true)
												{
													MessageChange(userName, msgBodyChange);
												}
											
												if(accountLog == true)
												{
													EventLog.WriteEntry(msgBodyChange);
												}
												break;
											default:
												break;
										}
									}
									catch (DirectoryServicesCOMException e)
									{
										if (accountLog == true)
										{
											EventLog.WriteEntry(e.Message);
										}
										
										if (accountMail == true)
										{
											MessageChange(userName, e.Message);
										}
									}
								}
							}
						}
					}
					else
					{
						// Dropping the name once the account is no longer locked lets a later
						// lockout of the same account be handled again. This branch sits under the
						// not-disabled check, so disabled accounts keep their entry.
						if (userList.Contains(userName) == true)
						{
							userList.Remove(userName);
						}
					}
				}
			}
			catch (DirectoryServicesCOMException dsExcep)
			{
				EventLog.WriteEntry(dsExcep.Message);
			}
			catch (DirectoryNotFoundException dirNotFoundExcep)
			{
				EventLog.WriteEntry(dirNotFoundExcep.Message);
			}
			catch (Exception excep)
			{
				EventLog.WriteEntry(excep.Message);
			}
		}
			
		/// <summary>
		/// Handles one computer object. Nothing happens unless both the enabled and computer flags
		/// are set.
		/// </summary>
		private void sComputerAccount(SearchResult result)
		{
			string computerName = null;

			try
			{
				if((computerDisable == true) && (computerEnable == true))
				{
					computerName = adSupport.GetSAMAccount(result);
						
					// The idle time is measured from the date GetExpiration returns.
					DateTime dtLastLogon = adSupport.GetExpiration(result);
					DateTime dtNow = DateTime.Now;
						
					TimeSpan ts = dtNow - dtLastLogon;

					string expirationDate = null;
					string[] expiration = new String[2];
					char[] splitter = {',', '.'};
					expiration = ts.TotalDays.ToString().Split(splitter);
					expirationDate = dtLastLogon.ToString();

					// Strict comparison of whole days. With days set to 90, an account idle 90.9
					// days ("90") is left alone and one idle 91.2 days ("91") is acted on.
					if(System.Convert.ToInt32(expiration[0]) > System.Convert.ToInt32(computerDays))
					{
						string msgBodyDisabled = msgComputerBody.Replace("%computername%",computerName).Replace("%days%", expiration[0]).Replace("%lastlogon%", expirationDate);
						if(computerExclude == true)
						{
							// Same exact, case-sensitive match against the computer names from the
							// exclude list.
							if (computerExcludes.Contains(computerName) == false)
							{
								if(computerLog == true)
								{
									EventLog.WriteEntry(msgBodyDisabled);
								}
								if(computerMail == true)
								{
									MessageComputer(computerName, msgBodyDisabled);
								}
								// Type 1 disables and type 2 deletes. Any other value only logs
								// and mails.
								switch(computerType)
								{
									case 1:
										adSupport.DisableAccount(computerName);
										break;
									case 2:
									{
										try
										{
											// A failed delete is logged here and not rethrown, so
											// the rest of the pass continues.
											adSupport.DeleteObject(computerName);
										}
										catch (DirectoryServicesCOMException)
										{
											EventLog.WriteEntry("Cannot delete object: " + computerName);
										}
										break;
									}
								}
							}
						}
						else
						{
							if(computerLog == true)
							{
								EventLog.WriteEntry(msgBodyDisabled);
							}
							if(computerMail == true)
							{
								MessageComputer(computerName, msgBodyDisabled);
							}
							switch(computerType)
							{
								case 1:
									adSupport.DisableAccount(computerName);
									break;
								case 2:
								{
									try
									{
										adSupport.DeleteObject(computerName);
									}
									catch (DirectoryServicesCOMException)
									{
										EventLog.WriteEntry("Cannot delete object: " + computerName);
									}
									break;
								}
							}
						}
					}
				}
			}
			catch (DirectoryServicesCOMException dsExcep)
			{
				EventLog.WriteEntry(dsExcep.Message);
			}
			catch (DirectoryNotFoundException dirNotFoundExcep)
			{
				EventLog.WriteEntry(dirNotFoundExcep.Message);
			}
			catch (Exception excep)
			{
				EventLog.WriteEntry(excep.Message);
			}
		}
		#endregion
		#region SendMail
		
		/// <summary>
		/// Mail is sent before the disable or delete. If Send throws, the account action for that
		/// object is skipped and the error is logged by the caller's catch.
		/// </summary>
		private void MessageComputer(string computerName, string _msgComputerBody)
		{
			MailMessage mailMsg = new MailMessage();
			foreach (string mailTo in addressBook)
			{
				mailMsg.To.Add(mailTo);
			}
			mailMsg.Subject = msgComputerSubject.Replace("%computername%",computerName);
			mailMsg.From = new MailAddress(mailAddress, mailAccount);
			mailMsg.Body = _msgComputerBody;
				
			SmtpClient smtpClient = new SmtpClient(mailSMTP);
			if (mailAuthentication == true)
			{
				NetworkCredential credentials = new NetworkCredential(mailUser, mailPassword);
				smtpClient.Credentials = credentials;
			}
			smtpClient.Send(mailMsg);
			// Reached only when Send succeeds.
			mailMsg.Dispose();
		}

		private void MessageDisabled(string userName, string _msgDisabledBody)
		{
			MailMessage mailMsg = new MailMessage();
			foreach (string mailTo in addressBook)
			{
					mailMsg.To.Add(mailTo);
			}
			mailMsg.Subject = msgDisabledSubject.Replace("%username%",userName);
			mailMsg.From = new MailAddress(mailAddress, mailAccount);
			mailMsg.Body = _msgDisabledBody;
				
			SmtpClient smtpClient = new SmtpClient(mailSMTP);
			if (mailAuthentication == true)
			{
				NetworkCredential credentials = new NetworkCredential(mailUser, mailPassword);
				smtpClient.Credentials = credentials;
			}
			smtpClient.Send(mailMsg);
			mailMsg.Dispose();
		}
		
		private void MessageLocked(string userName, string _msgLockedBody)
		{
			MailMessage mailMsg = new MailMessage();
			foreach (string mailTo in addressBook)
			{
				mailMsg.To.Add(mailTo);
			}
			mailMsg.Subject = msgLockedSubject.Replace("%username%",userName);
			mailMsg.From = new MailAddress(mailAddress, mailAccount);
			mailMsg.Body = _msgLockedBody;
				
			SmtpClient smtpClient = new SmtpClient(mailSMTP);
			if (mailAuthentication == true)
			{
				NetworkCredential credentials = new NetworkCredential(mailUser, mailPassword);
				smtpClient.Credentials = credentials;
			}
			smtpClient.Send(mailMsg);
			mailMsg.Dispose();
		}
		
		private void MessageUnlocked(string userName, string _msgUnlockedBody)
		{
			MailMessage mailMsg = new MailMessage();
			foreach (string mailTo in addressBook)
			{
				mailMsg.To.Add(mailTo);
			}
			mailMsg.Subject = msgUnlockedSubject.Replace("%username%",userName);
			mailMsg.From = new MailAddress(mailAddress, mailAccount);
			mailMsg.Body = _msgUnlockedBody;

			SmtpClient smtpClient = new SmtpClient(mailSMTP);
			if (mailAuthentication == true)
			{
				NetworkCredential credentials = new NetworkCredential(mailUser, mailPassword);
				smtpClient.Credentials = credentials;
			}
			smtpClient.Send(mailMsg);
			mailMsg.Dispose();
		}
		
		private void MessageChange(string userName, string _msgChangeBody)
		{
			MailMessage mailMsg = new MailMessage();
			foreach (string mailTo in addressBook)
			{
				mailMsg.To.Add(mailTo);
			}
			mailMsg.Subject = msgChangeSubject.Replace("%username%",userName);
			mailMsg.From = new MailAddress(mailAddress, mailAccount);
			mailMsg.Body = _msgChangeBody;
			
			SmtpClient smtpClient = new SmtpClient(mailSMTP);
			if (mailAuthentication == true)
			{
				NetworkCredential credentials = new NetworkCredential(mailUser, mailPassword);
				smtpClient.Credentials = credentials;
			}
			smtpClient.Send(mailMsg);
			mailMsg.Dispose();
		}
		#endregion
		#region SQL Methods
		/// <summary>
		/// Records a logon once per account and time. A repeated call with the same pair inserts
		/// nothing.
		/// </summary>
		private void SQLLogon(string userAccount, DateTime dateTime, int type)
		{
			try
			{
				bool checkLogon = false;
				SqlConnection connSQL = new SqlConnection("Data Source=dbhost.example\\SQLEXPRESS;Initial Catalog=watcher;Persist Security Info=True;User ID=sa;Password=PASSWORD_PLACEHOLDER");
				connSQL.Open();
				SqlCommand cmdSQL;
				// The datetime column is matched as text from DateTime.ToString(), so the stored
				// values depend on the culture of the process that wrote them.
				cmdSQL = new SqlCommand("SELECT * FROM userAccount WHERE sAMAccount=@sAMAccount AND datetime=@datetime;", connSQL);
				cmdSQL.Parameters.Add("@sAMAccount", SqlDbType.NVarChar, 1000).Value = userAccount;
				cmdSQL.Parameters.Add("@datetime", SqlDbType.NVarChar, 50).Value = dateTime.ToString();
				SqlDataReader myReader;
				myReader = cmdSQL.ExecuteReader();
				while (myReader.Read())
				{
					// Becomes true as soon as one matching row is read, which gates the insert
					// below.
					checkLogon = myReader.HasRows;
				}
				myReader.Close();

				if (checkLogon == false)
				{
					cmdSQL = new SqlCommand("INSERT INTO userAccount (sAMAccount, datetime, type) VALUES (@sAMAccount, @datetime, @type)" , connSQL);
					cmdSQL.Parameters.Add("@sAMAccount", SqlDbType.NVarChar, 1000).Value = userAccount;
					cmdSQL.Parameters.Add("@datetime", SqlDbType.NVarChar, 50).Value = dateTime.ToString();
					cmdSQL.Parameters.Add("@type", SqlDbType.Int).Value = type;
					cmdSQL.ExecuteNonQuery();

				}
		
				connSQL.Close();
			}
			catch(SqlException excep)
			{
				EventLog.WriteEntry(excep.Message);
			}
		}
		#endregion
	}

	#region cryptography

	/// <summary>
	/// Values are distinct powers of two, so they can be combined and tested as a bit mask.
	/// </summary>
	public enum PasswordPolicy:int
	{
		DOMAIN_PASSWORD_COMPLEX = 0x01,
		DOMAIN_PASSWORD_NO_ANON_CHANGE = 0x02,
		DOMAIN_PASSWORD_NO_CLEAR_CHANGE = 0x04,
		DOMAIN_LOCKOUT_ADMINS = 0x08,
		DOMAIN_PASSWORD_STORE_CLEARTEXT = 0x10,
		DOMAIN_REFUSE_PASSWORD_CHANGE = 0x20
	}
	/// <summary>
	/// Password-based Rijndael helpers. Each password overload derives the key first and the IV
	/// second from the same salt, so output is readable only by the matching Decrypt with the same
	/// password. The string overloads use UTF-16 text and Base64.
	/// </summary>
	public class EncDec
	{
		// Summary:
		//      Encrypt a byte array into a byte array using a key and an IV
		public static byte[] Encrypt (byte[] clearData, byte[] Key, byte[] IV)
		{
			// Create a MemoryStream to accept the encrypted bytes 
			System.IO.MemoryStream ms = new System.IO.MemoryStream();
		
			// Create a symmetric algorithm. 
			// We are going to use Rijndael because it is strong and
			// available on all platforms. 
			Rijndael alg = Rijndael.Create(); 
		
			// Now set the key and the IV. 
			// We need the IV (Initialization Vector) because
			// the algorithm is operating in its default 
			// mode called CBC (Cipher Block Chaining).
			// The IV is XORed with the first block (8 byte) 
			// of the data before it is encrypted, and then each
			// encrypted block is XORed with the 
			// following block of plaintext.
			// This is done to make encryption more secure. 
			
			// There is also a mode called ECB which does not need an IV,
			// but it is much less secure. 
			alg.Key = Key; 
			// The key must be 16, 24 or 32 bytes and the IV one block (16 bytes by default).
			// Otherwise the setter throws.
			alg.IV = IV; 

			// Create a CryptoStream through which we are going to be
			// pumping our data. 
			// CryptoStreamMode.Write means that we are going to be
			// writing data to the stream and the output will be written
			// in the MemoryStream we have provided. 
			CryptoStream cs = new CryptoStream(ms, 
				alg.CreateEncryptor(), CryptoStreamMode.Write);

			// Write the data and make it do the encryption 
			cs.Write(clearData, 0, clearData.Length); 

			// Close the crypto stream (or do FlushFinalBlock). 
			// This will tell it that we have done our encryption and
			// there is no more data coming in, 
			// and it is now a good time to apply the padding and
			// finalize the encryption process.
			cs.Close(); 

			// Now get the encrypted data from the MemoryStream.
			// Some people make a mistake of using GetBuffer() here,
			// which is not the right way. 
			byte[] encryptedData = ms.ToArray();
			return encryptedData; 
		}
		
		// Summary:
		//      Encrypt a string into a string using a password 
		//    Uses Encrypt(byte[], byte[], byte[])

		public static String Encrypt (String clearText, String Password)
		{
			// First we need to turn the input string into a byte array.
			// We presume that Encoding.Unicode encoding is used (Default). 
			byte[] clearBytes = System.Text.Encoding.Unicode.GetBytes(clearText);

			// Then, we need to turn the password into Key and IV
			// We are using salt to make it harder to guess our key
			// using a dictionary attack - 
			// trying to guess a password by enumerating all possible words. 
			PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password,
				new byte[] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00});
		
			// Now get the key/IV and do the encryption using the
			// function that accepts byte arrays. 
			// Using PasswordDeriveBytes object we are first getting
			// 32 bytes for the Key 
			// (the default Rijndael key length is 256bit = 32bytes)
			// and then 16 bytes for the IV. 
			// IV should always be the block size, which is by default
			// 16 bytes (128 bit) for Rijndael. 
			// If you are using DES/TripleDES/RC2 the block size is
			// 8 bytes and so should be the IV size. 
			// You can also read KeySize/BlockSize properties off the
			// algorithm to find out the sizes. 
			byte[] encryptedData = Encrypt(clearBytes, 
				pdb.GetBytes(32), pdb.GetBytes(16)); 

			// Now we need to turn the resulting byte array into a string.
			// A common mistake would be to use an Encoding class for that.
			// It does not work because not all byte values can be
			// represented by characters. 
			// We are going to be using Base64 encoding that is designed
			// exactly for what we are trying to do. 
			return Convert.ToBase64String(encryptedData);
		}
		
		// Summary:
		//      Encrypt bytes into byte[] using a password 
		//    Uses Encrypt(byte[], byte[], byte[])

		public static byte[] Encrypt (byte[] clearData, String Password)
		{
			// We need to turn the password into Key and IV.
			// We are using salt to make it harder to guess our key
			// using a dictionary attack - 
			// trying to guess a password by enumerating all possible words. 
			PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password,
				new byte[] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00});
		
			// Now get the key/IV and do the encryption using the function
			// that accepts byte arrays. 
			// Using PasswordDeriveBytes object we are first getting
			// 32 bytes for the Key 
			// (the default Rijndael key length is 256bit = 32bytes)
			// and then 16 bytes for the IV. 
			// IV should always be the block size, which is by default
			// 16 bytes (128 bit) for Rijndael. 
			// If you are using DES/TripleDES/RC2 the block size is
			// 8 bytes and so should be the IV size. 
			// You can also read KeySize/BlockSize properties off the
			// algorithm to find out the sizes. 
			return Encrypt(clearData, pdb.GetBytes(32), pdb.GetBytes(16)); 
		}
		
		// Summary:
		//      Encrypt a file into another file using a password
		public static void Encrypt (String fileIn, String fileOut, String Password)
		{
			// First we are going to open the file streams 
			System.IO.FileStream fsIn = new System.IO.FileStream(fileIn,
				System.IO.FileMode.Open, System.IO.FileAccess.Read);
			// FileMode.Create truncates any existing output file.
			System.IO.FileStream fsOut = new System.IO.FileStream(fileOut,
				System.IO.FileMode.Create, System.IO.FileAccess.Write);
		
			// Then we are going to derive a Key and an IV from the
			// Password and create an algorithm 
			PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password,
				new byte[] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00});
			Rijndael alg = Rijndael.Create(); 

			// Same key-then-IV order as the Decrypt overloads.
			alg.Key = pdb.GetBytes(32); 
			alg.IV = pdb.GetBytes(16);

			// Now, we need to create a CrytoStream through which
			// we are going to be pumping our data.
			// Our fileOut is going to be receiving the encrypted bytes. 
			CryptoStream cs = new CryptoStream(fsOut,
				alg.CreateEncryptor(), CryptoStreamMode.Write);

			// Now will will initialize a buffer and will be
			// processing the input file in chunks.
			// This is done to avoid reading the whole file (which can
			// be huge) into memory. 
			int bufferLen = 4096; 
			byte[] buffer = new byte[bufferLen]; 
			int bytesRead; 
		
			// The final pass reads 0 bytes and writes nothing, which ends the loop.
			do {
				// read a chunk of data from the input file 
				bytesRead = fsIn.Read(buffer, 0, bufferLen); 

				// encrypt it
				cs.Write(buffer, 0, bytesRead); 
            
			} while(bytesRead != 0);
		
			// close everything 
			cs.Close();	// this will also close the unrelying fsOut stream
			// Closed after cs, which has already closed fsOut.
			fsIn.Close();     
		}	
		
		// Summary:
		//      Decrypt a block of bytes using a key and init. vector
		public static byte[] Decrypt (byte[] cipherData, byte[] Key, byte[] IV)
		{
			// Create a MemoryStream that is going to accept the
			// decrypted bytes
			System.IO.MemoryStream ms = new System.IO.MemoryStream();
		
			// Create a symmetric algorithm. 
			// We are going to use Rijndael because it is strong and
			// available on all platforms. 
			Rijndael alg = Rijndael.Create(); 
		
			// Now set the key and the IV. 
			// We need the IV (Initialization Vector) because the
			// algorithm is operating in its default 
			// mode called CBC (Cipher Block Chaining). The IV is XORed
			// with the first block (8 byte) 
			// of the data after it is decrypted, and then each decrypted
			// block is XORed with the previous 
			// cipher block. This is done to make encryption more secure. 
			// There is also a mode called ECB which does not need an IV,
			// but it is much less secure. 
			alg.Key = Key; 
			alg.IV = IV; 

			// Create a CryptoStream through which we are going to be
			// pumping our data. 
			// CryptoStreamMode.Write means that we are going to be
			// writing data to the stream 
			// and the output will be written in the MemoryStream
			// we have provided. 
			CryptoStream cs = new CryptoStream(ms,
				alg.CreateDecryptor(), CryptoStreamMode.Write); 
        
			// Write the data and make it do the decryption 
			cs.Write(cipherData, 0, cipherData.Length); 

			// Close the crypto stream (or do FlushFinalBlock). 
			// This will tell it that we have done our decryption
			// and there is no more data coming in, 
			// and it is now a good time to remove the padding
			// and finalize the decryption process.
			cs.Close(); 

			// Now get the decrypted data from the MemoryStream. 
			// Some people make a mistake of using GetBuffer() here,
			// which is not the right way. 
			byte[] decryptedData = ms.ToArray();
		
			// A wrong key or corrupt input usually fails in Close above with a padding error
			// instead of returning bytes.
			return decryptedData; 
		}
		
		// Summary:
		//      Decrypt a string into a string using a password 
		//    Uses Decrypt(byte[], byte[], byte[])
		public static String Decrypt (String cipherText, String Password)
		{
			// First we need to turn the input string into a byte array.
			byte[] cipherBytes = Convert.FromBase64String(cipherText); 

			// Then, we need to turn the password into Key and IV
			// We are using salt to make it harder to guess
			// our key using a dictionary attack -
			// trying to guess a password by enumerating all
			// possible words. 
			PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password,
				new byte[] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00});
		
			// Now get the key/IV and do the decryption using
			// the function that accepts byte arrays.
			// Using PasswordDeriveBytes object 
			// we are first getting 32 bytes for the Key
			// (the default Rijndael key length is 256bit = 32bytes)
			// and then 16 bytes for the IV.
			// IV should always be the block size,
			// which is by default 16 bytes (128 bit) for Rijndael.
			// If you are using DES/TripleDES/RC2
			// the block size is 8 bytes and so should be the IV size. 
			//    You can also read KeySize/BlockSize 
			// properties off the algorithm to find out the sizes. 
			byte[] decryptedData = Decrypt(cipherBytes,
				pdb.GetBytes(32), pdb.GetBytes(16)); 

			// Now we need to turn the resulting byte
			// array into a string.
			return System.Text.Encoding.Unicode.GetString(decryptedData); 
		}
		
		// Summary:
		//      Decrypt bytes into bytes using a password 
		//    Uses Decrypt(byte[], byte[], byte[]) 
		public static byte[] Decrypt (byte[] cipherData, String Password)
		{
			// We need to turn the password into Key and IV.
			// We are using salt to make it harder to
			// guess our key using a dictionary attack -
			// trying to guess a password by enumerating
			// all possible words. 
			PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password,
				new byte[] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00});
		
			// Now get the key/IV and do the Decryption
			// using the function that accepts byte arrays.
			// Using PasswordDeriveBytes object we are first
			// getting 32 bytes for the Key 
			// (the default Rijndael key length is 256bit = 32bytes)
			// and then 16 bytes for the IV. 
			// IV should always be the block size,
			// which is by default 16 bytes (128 bit) for Rijndael.
			// If you are using DES/TripleDES/RC2
			// the block size is 8 bytes and
			// so should be the IV size. 
			// You can also read KeySize/BlockSize properties
			// off the algorithm to find out the sizes. 
			return Decrypt(cipherData, pdb.GetBytes(32), pdb.GetBytes(16)); 
		}
		
		// Summary:
		//      Decrypt a file into another file using a password
		public static void Decrypt (String fileIn,
			String fileOut, String Password)
		{
			// First we are going to open the file streams 

			System.IO.FileStream fsIn = new System.IO.FileStream(fileIn,
				System.IO.FileMode.Open, System.IO.FileAccess.Read);
			System.IO.FileStream fsOut = new System.IO.FileStream(fileOut,
				System.IO.FileMode.Create, System.IO.FileAccess.Write);
		
			// Then we are going to derive a Key and an IV from
			// the Password and create an algorithm 
			PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password,
				new byte[] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00});
			Rijndael alg = Rijndael.Create(); 

			// The key must be taken before the IV. Swapping the two GetBytes calls yields
			// different values than Encrypt used.
			alg.Key = pdb.GetBytes(32); 
			alg.IV = pdb.GetBytes(16); 
		
			// Now create a crypto stream through which we are
			// going to be pumping our data. 
			// CryptoStreamMode.Write means that we are going
			// to be writing data to the stream 
			// and the output will be written to fileOut. 
			CryptoStream cs = new CryptoStream(fsOut,
				alg.CreateDecryptor(), CryptoStreamMode.Write); 
		
			// Now will will initialize a buffer and will be
			// processing the input file in chunks.
			// This is done to avoid reading the whole file
			// (which can be huge) into memory. 
			int bufferLen = 4096; 
			byte[] buffer = new byte[bufferLen]; 
			int bytesRead; 

			// Same chunked loop as Encrypt. The final pass reads 0 bytes and ends it.
			do {
				// read a chunk of data from the input file 
				bytesRead = fsIn.Read(buffer, 0, bufferLen); 

				// decrypt it 
				cs.Write(buffer, 0, bytesRead); 

			} while(bytesRead != 0); 

			// close everything 
			cs.Close();		// this will also close the unrelying fsOut stream
			// Closed after cs, which has already closed fsOut.
			fsIn.Close(); 
		}
	}

	#endregion cryptography
}

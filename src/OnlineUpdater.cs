/*
 * Checks whether a newer release or patch of a named tool is available. CheckVersion drives the
 * whole run. It packs the caller's version string into a number and downloads and decrypts a tool
 * list to find the tool's internal number. It then reads a per-user registry key to decide whether
 * a check is due, queries a web service for version XML, and parses the newest release and patch
 * out of it. Results stay in instance fields behind read-only properties, and RestoreRegPeriod
 * reuses the registry path that CheckVersion sets, so CheckVersion must run first.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Reflection;
using System.IO;
using System.Xml;
using System.Net;
using Microsoft.Win32;
using MelleRix.Properties;

namespace MelleRix
{
	public class OnlineUpdater
	{
		#region ======== Fields ========
		/// <summary>
		/// File name of the encrypted tool list, used both for the cached copy in the user folder
		/// and for the copy beside the assembly.
		/// </summary>
		private static string			FILENAME_CPT				= "SELLERIOToolData.cpt";
		/// <summary>
		/// Appended to the roaming application data folder to form the per-user cache directory.
		/// </summary>
		private static string			USERLOCALDIRECTORY			= "\\Solbenia\\OnlineUpdater";
		/// <summary>
		/// The tool list address comes from the ToolListUrl app setting when present, otherwise
		/// from the built-in default.
		/// </summary>
		private static string			HTTP_CPT					= ConfigurationManager.AppSettings["ToolListUrl"] ?? "http://www.solbenia.example/sa_project/OnlineUpdate/SELLERIOToolData.txt";
		private string					m_ToolName					= "";
		/// <summary>
		/// Check interval in days; CheckRegPeriod reloads it from the registry and resets it to 7
		/// when the key is recreated.
		/// </summary>
		private int						m_Duration					= 7;
		private VersionInfo				m_latestVersion				= new VersionInfo();
		private VersionInfo				m_latestPatch				= new VersionInfo();
		/// <summary>
		/// Related tools found in the tool list; each entry's csDescription first holds the
		/// internal number to query, and the entry is later replaced by the parsed version data.
		/// </summary>
		private ArrayList				m_relativeTools				= new ArrayList();
		/// <summary>
		/// Caller's version packed as major&lt;&lt;48 | minor&lt;&lt;32 | build&lt;&lt;16 |
		/// revision; zero means the version string could not be parsed.
		/// </summary>
		private ulong					m_curVerNum					= 0;
		/// <summary>
		/// Per-tool registry subkey under the current user, built at the start of CheckVersion.
		/// </summary>
		private string					m_regPath					= "";
		/// <summary>
		/// Captured once at construction, so every date stamp and day count in one instance uses
		/// the same moment.
		/// </summary>
		DateTime						dtNow						= DateTime.Now;
		#endregion
		
		#region======== Members ========
		public string					ToolName
		{
			get { return m_ToolName; }
		}

		public ulong					CurrentVerNum
		{
			get { return m_curVerNum; }
		}

		public int						Duration
		{
			get { return m_Duration; }
		}

		public VersionInfo				LatestVersion 
		{
			get { return m_latestVersion; }
		}

		public VersionInfo				LatestPatch
		{
			get { return m_latestPatch; }
		}

		public ArrayList				RelativeTools
		{
			get { return m_relativeTools; }
		}


		#endregion

		/// <summary>
		/// Runs the full check and maps each stage's failure to a ReturnCode. On success it returns
		/// scanVerNum_OKOlder when the caller is behind the newest release or patch, and
		/// scanVerNum_OKNewer otherwise. A ToolStartup of 1 marks a startup call, which honours the
		/// registry check period; any other value forces a check. When logging is on, every return
		/// disposes the log writer first.
		/// </summary>
		public ReturnCode CheckVersion(ref string ToolName, ref string ToolCurVer, ref byte ToolStartup, ref bool bLogProcess)
		{
			m_regPath = string.Format("SOFTWARE\\Solbenia\\OnlineUpdate\\{0:s}", ToolName);
			string logpath	= "";
			StreamWriter logsw = null;
			// The log goes to a new temporary file whose path is not returned; with logging off,
			// logsw stays null, and each helper checks for null before writing.
			if(bLogProcess)
			{
				logpath		= Path.GetTempFileName();
				logsw		= File.CreateText(logpath);
			}

			
			// A zero result here is acted on only at the comparison step, after the service has
			// already been queried.
			m_curVerNum = ScanVersionNumber(ToolCurVer, false, ref logsw);

			/*
			 * 1. decode file and get WebService url via internal no.
			 */
			string				InternalNo;
			if(bLogProcess)
			{
				logsw.WriteLine("* Begin - Get Internal No.");
			}
			// Negative results map to distinct codes: -1 means no list file was available, -2
			// means decryption failed, and anything else (-3) means the tool was not found or the
			// list was unreadable.
			int iRes = DecodeInternalNo(ref ToolName, out InternalNo,  ref logsw);
			
			if(bLogProcess)
			{
				logsw.WriteLine("* End - Get Internal No.");
			}

			if(iRes != 0)
			{
				if(bLogProcess)
				{
					logsw.WriteLine("* Get No Internal No.");
					logsw.Dispose();
				}
				if(iRes == -1)
					return ReturnCode.decodeIntNo_Access;
				else if(iRes == -2)
					return ReturnCode.decodeIntNo_Decrypt;
				else 
					return ReturnCode.decodeIntNo_Analyze;
			}
			
			/*
			 * 2. registry
			 */
			if(bLogProcess)
			{
				logsw.WriteLine("* Begin - Get tool info from registry.");
			}
			// Returns 1 when a check is due, 0 when not, and negative when the registry could not
			// be used.
			iRes = CheckRegPeriod(ref ToolStartup, ref ToolName, ref logsw);
			if(bLogProcess)
			{
				logsw.WriteLine("* End - Get tool info from registry.");
			}
			// A registry failure ends the run only for non-startup calls; on startup the run falls
			// through and the check still proceeds.
			if(iRes < 0)
			{
				if(bLogProcess)
				{
					logsw.WriteLine("* Access registry fail!");
					if(ToolStartup != 1)
						logsw.Dispose();
				}
				if(ToolStartup != 1)
					return ReturnCode.checkRegPeriod;
			}
			else if (iRes == 0)		//no need to check version.
			{
				if(bLogProcess)
				{
					logsw.WriteLine("* Do not need to check version. \n");
					logsw.Dispose();
				}
				return ReturnCode.needNotCheck;				
			}
					
			
			
			/*
			 * 4. get version data from GP WebService
			 */
			if(bLogProcess)
			{
				logsw.WriteLine("* Begin - Get tool version from WebService. \n");
			}
			XmlReader								xr;
			// On success the reader is open and must be closed here once parsed.
			iRes = QueryWebService(InternalNo, out xr, ref logsw);
			if(bLogProcess)
			{
				logsw.WriteLine("*  End  - Get tool version from WebService. \n");
			}

			if(iRes < 0)
			{
				if(bLogProcess)
				{
					logsw.WriteLine("* Access data from GP Server fail!");
					logsw.Dispose();
				}
				return ReturnCode.queryWebService;
			}
			
			/*
			 * 5. get latest version.
			 */
			if(bLogProcess)
			{
				logsw.WriteLine("* Begin - Parse tool version info. \n");
			}
			// Fills m_latestVersion in place and, because this is the main tool, records the
			// highest patch entry in m_latestPatch.
			iRes = GetLatestVersionFromDataSet(ref InternalNo, ref xr, ref logsw, ref m_latestVersion, true);
			xr.Close();
			if(bLogProcess)
			{
				logsw.WriteLine("*  End  - Parse tool version info. \n");
			}
			if(iRes < 0)
			{
				if(bLogProcess)
				{
					logsw.WriteLine("* Parse data fail!");
					logsw.Dispose();
				}
				return ReturnCode.getLatestVer;
			}

			// compare
			if(bLogProcess)
			{
				logsw.WriteLine("* Begin - Compare tool version info. \n");
			}
			// Masking off the low 16 bits gives the release a patch belongs to, and a patch for an
			// older release is dropped. Example: patch 5 on 1.2.3 encodes as 1.2.3 with low bits
			// 1005; masked it is 1.2.3, which is below a latest release of 1.3.0, so the patch is
			// cleared.
			if((0 != m_latestPatch.lLatestVersion) &&
				((m_latestPatch.lLatestVersion & 0xFFFFFFFFFFFF0000) < m_latestVersion.lLatestVersion))
			{
				m_latestPatch.Clean();
			}
			// Replaces the name read from the registry with the name from the web service data.
			m_ToolName = m_latestVersion.csSWToolName;

			if(0 == m_curVerNum)
			{
				if(bLogProcess)
				{
					logsw.WriteLine("* Compare version info failed!");
					logsw.Dispose();
				}
				return ReturnCode.scanVerNum_ErrCurVer;
			}
			// Zero means the service data had no entry for this internal number or its
			// LatestVersion did not parse.
			if(0 == m_latestVersion.lLatestVersion)
			{
				if(bLogProcess)
				{
					logsw.WriteLine("* Compare version info failed!");
					logsw.Dispose();
				}
				return ReturnCode.scanVerNum_ErrLatestVer;
			}
			if(bLogProcess)
			{
				logsw.WriteLine("*  End  - Compare tool version info. \n");
			}
			
			/*
			 * Restore registry
			 */
			if(bLogProcess)
			{
				logsw.WriteLine("* Begin - Restore registry. \n");
			}
			// At this point iRes is the parse result, which is not negative, so the registry is
			// stamped with today's date and checked flag 1. A failure here is only logged and does
			// not change the returned code.
			iRes = RestoreRegCheckDay(ref iRes, ref logsw);
			if(bLogProcess)
			{
				logsw.WriteLine("*  End  - Restore registry. \n");
			}
			if(iRes < 0)
			{
				if(bLogProcess)
				{
					logsw.WriteLine("* Restore version checked info to registry failed!");
				}
			}


			/*
			 * relative tools
			 */
			if(m_relativeTools.Count != 0)
			{
				// Each related tool is queried by the internal number stored in its csDescription;
				// a failed query is logged and that entry is skipped without stopping the loop.
				for(int i=0; i<m_relativeTools.Count; i++)
				{
					VersionInfo vinfo = (VersionInfo)m_relativeTools[i];
					// get xml doc
					if(bLogProcess)
					{
						logsw.WriteLine("* Begin rel- Get tool version from WebService. \n");
					}
					string csIntNo = vinfo.csDescription;
					iRes = QueryWebService(csIntNo, out xr, ref logsw);
					if(bLogProcess)
					{
						logsw.WriteLine("*  End  rel- Get tool version from WebService. \n");
					}

					if(iRes < 0)
					{
						if(bLogProcess)
						{
							logsw.WriteLine("* Access rel data from GP Server fail!");
						}
					}
					else
					{
						if(bLogProcess)
						{
							logsw.WriteLine("* Begin rel- Parse tool version info. \n");
						}
						// Not the main tool, so a qualifying patch replaces vinfo itself rather
						// than m_latestPatch; the entry is written back because the call may swap
						// in a new object.
						iRes = GetLatestVersionFromDataSet(ref csIntNo, ref xr, ref logsw, ref vinfo, false);
						xr.Close();
						m_relativeTools[i] = vinfo;
						if(bLogProcess)
						{
							logsw.WriteLine("*  End  rel- Parse tool version info. \n");
						}
						if(iRes < 0)
						{
							if(bLogProcess)
							{
								logsw.WriteLine("* Parse rel data fail!");
							}
						}
					}
				}
			}

			/*
			 * judge is a remain patch
			 */
			if(bLogProcess)
				logsw.Dispose();
			// A remaining patch decides the result, and the caller's low 16 bits tell what kind of
			// build the caller runs.
			if(m_latestPatch.lLatestVersion != 0)
			{
				bool bv_patch;
				// Above 1000 the caller already runs a patch build (patch numbers carry +1000), so
				// full patch numbers are compared.
				if((m_curVerNum & 0x0000FFFF) > 1000)
				{
					bv_patch	= m_latestPatch.lLatestVersion > m_curVerNum;
					if(bv_patch)
						return ReturnCode.scanVerNum_OKOlder;
					else
						return ReturnCode.scanVerNum_OKNewer;
				}
				else if((m_curVerNum & 0x0000FFFF) != 0)
				{
					bv_patch	= (m_latestPatch.lLatestVersion & 0xFFFFFFFFFFFF0000) > m_curVerNum;
					if(bv_patch)
						return ReturnCode.scanVerNum_OKOlder;
					else
						return ReturnCode.scanVerNum_OKNewer;
				}
				else
				{
					// No revision: any patch above the plain release counts as newer.
					bv_patch	= m_latestPatch.lLatestVersion > m_curVerNum;
					if(bv_patch)
						return ReturnCode.scanVerNum_OKOlder;
					else
						return ReturnCode.scanVerNum_OKNewer;
				}
			}
			else 
			{
				// Without a patch only the release numbers are compared, and equal versions report
				// OKNewer.
				if(m_latestVersion.lLatestVersion > m_curVerNum)
					return ReturnCode.scanVerNum_OKOlder;
				else
					return ReturnCode.scanVerNum_OKNewer;
			}
		}

		/// <summary>
		/// Finds the tool's internal number in the encrypted tool list and collects its related
		/// tools into m_relativeTools. Returns 0 on success, -1 when no list file exists, -2 when
		/// decryption fails, and -3 when the tool is not listed or the XML cannot be read.
		/// </summary>
		private int DecodeInternalNo(ref string ToolName, out string InternalNo, ref StreamWriter sw)
		{
			InternalNo				= "";

			// 1. download file
			string					csFilePath = Path.GetTempFileName();
			// GetTempFileName creates an empty file; deleting it lets the later File.Exists test
			// tell whether the download actually wrote anything.
			File.Delete(csFilePath);
			using (WebClient wc = new WebClient())
			{
				try
				{
					wc.Headers.Add("User-Agent", "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; Maxthon; .NET CLR 2.0.50727; .NET CLR 1.1.4322; .NET CLR 3.0.04506.30; FDM)");
					// Download errors are only logged, and the method then falls back to a local
					// copy.
					wc.DownloadFile(HTTP_CPT, csFilePath);
				}
				catch (WebException eDownFile)
				{
					if(null != sw)
					{
						sw.WriteLine("* * download file from web server failed.1 \n");
						sw.WriteLine(eDownFile.Message);
					}
				}
				catch (Exception eDownFile)
				{
					if (null != sw)
					{
						sw.WriteLine("* * download file from web server failed.2 \n");
						sw.WriteLine(eDownFile.Message);
					}
				}

			}

			
			// 2. decode file
			string			rootOnlineUpdate = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
			{
				string							csFilePathEx	= rootOnlineUpdate + "\\" + FILENAME_CPT;
				string							appDataPath		= System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
				string							userPath		= appDataPath + USERLOCALDIRECTORY;
				bool							bUseLocal		= false;
				if(!Directory.Exists(userPath))
					Directory.CreateDirectory(userPath);

				// Without a download, the cached copy in the user folder is preferred, then the
				// copy next to the assembly. A successful download refreshes the cached copy.
				if(!File.Exists(csFilePath))
				{
					if(File.Exists(userPath+"\\"+FILENAME_CPT))
						csFilePathEx	= userPath+"\\"+FILENAME_CPT;
					csFilePath		= csFilePathEx;
					bUseLocal		= true;
				}
				else
				{

					csFilePathEx	= userPath+"\\"+FILENAME_CPT;
					File.Copy(csFilePath, csFilePathEx, true);
					bUseLocal		= false;
				}
				// Fails when the chosen fallback path also has no file.
				if(!File.Exists(csFilePath))
				{
					if(null != sw)
						sw.WriteLine("* * access file from local path failed. \n");
					return -1;
				}

				string						decryptedFileName = Path.GetTempFileName();
				using (CipherUtilWrapper cipher = new CipherUtilWrapper())
				{
					// A zero result means decryption failed; the downloaded temp file is removed,
					// but a local copy never is.
					int res = cipher.DoDecryptFile(csFilePath, decryptedFileName, "YOUR_DECRYPTION_KEY");
					if(0 == res)
					{
						if(null != sw)
							sw.WriteLine("* * Decryption failed. \n");
						if(!bUseLocal)
							File.Delete(csFilePath);
						File.Delete(decryptedFileName);
						return -2;
					}
				}

				// 3. get xml doc
				try
				{
					XmlDocument				doc = new XmlDocument();
					// With no resolver, loading does not fetch external DTDs or entities.
					doc.XmlResolver = null;
					doc.Load(decryptedFileName);
					XmlNodeList nlSWToolInfo = doc.SelectNodes("//SWToolSideInfo/SWTool");
					foreach(XmlElement el in nlSWToolInfo)
					{
						// Entries whose first child is a ToolName with a different value are
						// skipped; an entry whose first child has another name is not filtered.
						XmlNode node = el.ChildNodes.Item(0);
						if(0 == node.Name.CompareTo("ToolName")
							&& 0 != ToolName.CompareTo(node.InnerText))
							continue;

						// Relative children are appended to m_relativeTools with their text in
						// csDescription for the later web service lookup.
						foreach(XmlElement nd in el.ChildNodes)
						{
							if(0 == nd.Name.CompareTo("InternalNo"))
								InternalNo = nd.InnerText;
							if(0 == nd.Name.CompareTo("Relative"))
							{
								VersionInfo vinfo = new VersionInfo();
								vinfo.csDescription = nd.InnerText;
								m_relativeTools.Add(vinfo);
							}
						}
						// Stops at the first matching entry that carries an internal number; a
						// matching entry without one is passed over, but its related tools stay in
						// the list.
						if(!string.IsNullOrEmpty(InternalNo))
						{
							if(!bUseLocal)
								File.Delete(csFilePath);
							File.Delete(decryptedFileName);
							return 0;
						}
					}

					if(null != sw)
						sw.WriteLine("* * Search ToolName failed. \n");
				}
				catch(Exception e)
				{
					if(null != sw)
					{
						sw.WriteLine("* * Parse ToolName failed. \n");
						sw.WriteLine(e.Message);
					}
				}
				if(!bUseLocal)
					File.Delete(csFilePath);
				File.Delete(decryptedFileName);
				return -3;
			}
		}

		/// <summary>
		/// Decides from the per-user registry key whether a check is due: 1 yes, 0 no, -1 when the
		/// registry throws. The key holds SetupTime as yyyyMMddHHmm, CheckPeriod in days, Checked
		/// as yyyyMMdd_ plus a 0 or 1 flag, and ToolName.
		/// </summary>
		private int CheckRegPeriod(ref byte bStartup, ref string ToolName, ref StreamWriter sw)
		{
			m_Duration		= 7;
			bool bLastTimeChecked = false;
			string SetupDate   = "", 
			strToolName		= "",
			LastCheckedDate	= "";
			
			try
			{
				RegistryKey rKey	= Registry.CurrentUser.OpenSubKey(m_regPath, true);
				if(rKey != null)
				{
					object objVal = null;
					// Values are read in a chain, and the first missing one leaves objVal null;
					// the test after the chain then clears SetupDate so the whole key is rebuilt.
					objVal = rKey.GetValue("SetupTime");
					if(objVal != null)
					{
						SetupDate	= (string)objVal;
						objVal		= rKey.GetValue("CheckPeriod");
						if(objVal != null)
						{
							m_Duration = (int)objVal;
							// A negative period is treated as zero, which turns off startup
							// checks.
							if(m_Duration < 0)
								m_Duration = 0;
							objVal		= rKey.GetValue("Checked");
							if(objVal != null)
							{
								LastCheckedDate		= (string)objVal;
								objVal				= rKey.GetValue("ToolName");
								if(objVal != null)
								{
									strToolName			= (string)objVal;
									if(null != sw)
										sw.WriteLine("* * Get tool info from registry OK. \n");
								}
							}
						}
					}
					
					if(objVal == null)
					{
						SetupDate = "";
					}
				}
				
				bool bNeedReset = false;
				// A missing or incomplete key is deleted and recreated with the current time, a
				// 7-day period and checked flag 0; a run that does this always checks.
				if((rKey == null) || string.IsNullOrEmpty(SetupDate))
				{
					// Set Current time and CheckPeriod time
					SetupDate			= string.Format("{0:d4}{1:d2}{2:d2}{3:d2}{4:d2}", dtNow.Year, dtNow.Month, dtNow.Day, dtNow.Hour, dtNow.Minute);
					m_Duration			= 7;
					bLastTimeChecked	= false;
					LastCheckedDate		= string.Format("{0:d4}{1:d2}{2:d2}_{3:d}", dtNow.Year, dtNow.Month, dtNow.Day, 0);
					if(null != rKey)
						Registry.CurrentUser.DeleteSubKeyTree(m_regPath);
					rKey				= Registry.CurrentUser.CreateSubKey(m_regPath);
					rKey.SetValue("SetupTime",		SetupDate,			RegistryValueKind.String);
					rKey.SetValue("CheckPeriod",	m_Duration,			RegistryValueKind.DWord);
					rKey.SetValue("Checked",		LastCheckedDate,	RegistryValueKind.String);
					rKey.SetValue("ToolName",		ToolName,			RegistryValueKind.String);
					bNeedReset			= true;
					
					if(null != sw)
						sw.WriteLine("* * Reset registry key value. \n");
				}

				bool bVersion			= false;
				// if is startup
				if(bStartup != 1)	//from toolbar
				{
					bVersion			= true;
					if(null != sw)
						sw.WriteLine("* * From toolbar, always check. \n");
				}
				else if(bNeedReset)
				{
					bVersion			= true;
					if(null != sw)
						sw.WriteLine("* * First time, always check. \n");
				}
				else if(m_Duration == 0)
				{
					bVersion			= false;
					if(null != sw)
						sw.WriteLine("* * Users do not need checking. \n");
				}
				else
				{
					// Reached only with a nonzero period, so the modulo below cannot divide by
					// zero.
					DateTime dtDay1		= new DateTime(int.Parse(SetupDate.Substring(0,4)),
					                         int.Parse(SetupDate.Substring(4,2)), 
					                         int.Parse(SetupDate.Substring(6,2)),
					                         int.Parse(SetupDate.Substring(8,2)),
					                         int.Parse(SetupDate.Substring(10,2)), 0);
					DateTime dtDay2		= new DateTime(int.Parse(LastCheckedDate.Substring(0,4)),
					                         int.Parse(LastCheckedDate.Substring(4,2)), 
					                         int.Parse(LastCheckedDate.Substring(6,2)),
					                         0, 0, 0);
					// Index 9 is the flag after the underscore in yyyyMMdd_f.
					bLastTimeChecked	= int.Parse(LastCheckedDate.Substring(9,1)) == 0 ? false : true;
					if(bLastTimeChecked)
					{
						TimeSpan ts			= dtNow - dtDay2;
						// After a completed check, a new one is due once the whole days since that
						// date reach the period. Example: with period 7 and a last check 8 days
						// ago, 8 - 7 = 1, so a check is due.
						bVersion			= (int)ts.TotalDays - m_Duration < 0 ? false : true;
						if(null != sw)
							sw.WriteLine("* * Last time checked. \n");
					}
					else
					{
						TimeSpan ts			= dtNow - dtDay1;
						// Otherwise a check is due on each whole-day multiple of the period since
						// setup. Example: with period 7, 14 days since setup gives remainder 0, so
						// a check is due; 15 days does not.
						bVersion			= ((int)ts.TotalDays % m_Duration == 0) ? true : false;
						if(null != sw)
							sw.WriteLine("* * Last time not checked. \n");
					}
				}
				rKey.Close();
				
				// Name as stored in the registry; it is empty when the key was just rebuilt.
				m_ToolName					= strToolName;
				
				if(bVersion)
					return 1;
				else
					return 0;

			}
			catch(Exception e)
			{
				if(null != sw)
				{
					sw.WriteLine("* * Access registry failed.2 \n");
					sw.WriteLine(e.Message);
				}
				return -1;
			}
		}

		/// <summary>
		/// Stamps today's date in Checked with flag 1 when checkedCode is not negative, else flag
		/// 0, and stores the latest version's tool name. Returns 0 even when the key does not
		/// exist, and -1 only when the registry throws.
		/// </summary>
		private int RestoreRegCheckDay(ref int checkedCode, ref StreamWriter sw)
		{
			try
			{
				RegistryKey rKey = Registry.CurrentUser.OpenSubKey(m_regPath, true);
				if(rKey != null)
				{
					string strTime = "";
					if(checkedCode >= 0)
					{
						strTime			= string.Format("{0:d4}{1:d2}{2:d2}_{3:d}", dtNow.Year, dtNow.Month, dtNow.Day, 1);
					}
					else
					{
						strTime			= string.Format("{0:d4}{1:d2}{2:d2}_{3:d}", dtNow.Year, dtNow.Month, dtNow.Day, 0);
					}

					rKey.SetValue("Checked", strTime,							RegistryValueKind.String);
					rKey.SetValue("ToolName", m_latestVersion.csSWToolName,		RegistryValueKind.String);
					rKey.Close();
				}
			}
			catch(Exception e)
			{
				if(null != sw)
				{
					sw.WriteLine("* * Access registry failed.3 \n");
					sw.WriteLine(e.Message);
				}
				return -1;
			}
			return 0;
		}

		/// <summary>
		/// Asks the version web service for XML about one internal number and wraps the reply in a
		/// reader the caller must close. Only the part before any '#' is sent, so 'A17#2' sends
		/// 'A17'. Returns -1 on a service error, -2 on an empty reply and -3 when the reader cannot
		/// be created.
		/// </summary>
		private int QueryWebService(string internalNo, out XmlReader xr, ref StreamWriter sw)
		{
			xr					= null;

			int indexOfWeb		= internalNo.IndexOf('#');
			string newWeb		= (indexOfWeb == -1) ? internalNo : internalNo.Substring(0, indexOfWeb);
			string rt			= "";

			GPWebServiceWrapper.GPWebService_ToolVersionInfo wsInfoTool = new GPWebServiceWrapper.GPWebService_ToolVersionInfo();
			int iRes = wsInfoTool.GetToolVersionInfo(ref newWeb, out rt);
			if(iRes<0)
			{
				if(null != sw)
				{
					sw.WriteLine("* * Access Web Service failed. \n");
					sw.WriteLine(rt);
				}
				return -1;
			}
			if(string.IsNullOrEmpty(rt))
			{
				if(null != sw)
					sw.WriteLine("* * No document retrieved. \n");
				return -2;
			}
			
			try
			{
				XmlReaderSettings rs = new XmlReaderSettings();
				// With character checking off, the reader accepts characters that XML does not
				// allow in content.
				rs.CheckCharacters = false;
				xr = XmlReader.Create(new StringReader(rt), rs);
			}
			catch(Exception e)
			{
				xr = null;
				if(null != sw)
				{
					sw.WriteLine("* * Parsing XML file failed. \n");
					sw.WriteLine(e.Message);
				}
				return -3;
			}

			return 0;
		}
		
		/// <summary>
		/// Reads VersionInfo elements in document order. The element whose InternalNo attribute
		/// equals internalNo, including any '#' part, fills vinfo. Any other element whose
		/// SWToolName has a word before 'Patch' is a patch candidate, and the highest one is kept.
		/// Child elements must come in the order read below, because ReadToFollowing only moves
		/// forward. Always returns 0.
		/// </summary>
		private int GetLatestVersionFromDataSet(ref string internalNo, ref XmlReader xr, ref StreamWriter sw, ref VersionInfo vinfo, bool bMain)
		{
			ulong						lPatch				= 0;
			VersionInfo					patchinfo			= new VersionInfo();
			while (xr.Read())
			{
				xr.MoveToContent();
				if (xr.NodeType == XmlNodeType.Element && xr.Name.CompareTo("VersionInfo") == 0)
				{
					string s = xr.GetAttribute("InternalNo");
					xr.ReadToFollowing("SWToolName");
					if(0 == s.CompareTo(internalNo))
					{
						vinfo.csSWToolName		= xr.ReadElementContentAsString("SWToolName", "");
						xr.ReadToFollowing("LatestVersion");
						string strNumber		= xr.ReadElementContentAsString("LatestVersion", "");
						vinfo.lLatestVersion = ScanVersionNumber(strNumber, false, ref sw);
						xr.ReadToFollowing("ReleaseDate");
						vinfo.csReleaseDate		= xr.ReadElementContentAsString("ReleaseDate", "");
						xr.ReadToFollowing("Description");
						try
						{
							vinfo.csDescription = (string)xr.ReadElementContentAsObject();
						}
						catch(Exception e)
						{
							if(null != sw)
							{
								sw.WriteLine("* * Format error occurred while parsing XML file.1 \n");
								sw.WriteLine(e.Message);
							}
						}
						// A FileURL that follows FileName overwrites csFileURL, so the FileName
						// value is kept only when no FileURL follows.
						if(xr.ReadToNextSibling("FileName"))
						{
							vinfo.csFileURL = xr.ReadElementContentAsString("FileName", "");
							if(xr.ReadToNextSibling("FileURL"))
							{
								vinfo.csFileURL = xr.ReadElementContentAsString("FileURL", "");
							}
						}
						if(xr.ReadToNextSibling("DownloadName", ""))
						{
							vinfo.csDownloadName = xr.ReadElementContentAsString("DownloadName", "");
							if(xr.ReadToNextSibling("DownloadURL", ""))
							{
								vinfo.csDownloadURL = xr.ReadElementContentAsString("DownloadURL", "");
							}
						}
					}
					else
					{
						string totalString		= xr.ReadElementContentAsString("SWToolName", "");
						string[] arrString		= totalString.Split(' ');
						int iIdx				= Array.IndexOf(arrString, "Patch");
						if(0 < iIdx)
						{
							// The patch number is the word before 'Patch' parsed as a release,
							// plus the third part of LatestVersion, plus 1000. Example: '1.2.3
							// Patch' with LatestVersion 1.0.5 gives 1.2.3 with low bits 1005.
							string tempVer		= arrString[iIdx - 1];
							ulong lPatchVer		= ScanVersionNumber(tempVer, false, ref sw); 
							xr.ReadToFollowing("LatestVersion");
							tempVer				= xr.ReadElementContentAsString("LatestVersion", "");
							lPatchVer			+= ScanVersionNumber(tempVer, true, ref sw)+1000;
							if(lPatchVer > lPatch)
							{
								patchinfo.csSWToolName = totalString;
								patchinfo.lLatestVersion = lPatchVer;
								xr.ReadToFollowing("ReleaseDate");
								patchinfo.csReleaseDate = xr.ReadElementContentAsString(
									"ReleaseDate", "");
								xr.ReadToFollowing("Description");
								try
								{
									patchinfo.csDescription = (string)xr.ReadElementContentAsObject();
								}
								catch(Exception e)
								{
									if(null != sw)
									{
										sw.WriteLine("* * Format error occurred while parsing XML file.2 \n");
										sw.WriteLine(e.Message);
									}
								}
								if(xr.ReadToNextSibling("FileName"))
								{
									patchinfo.csFileURL = xr.ReadElementContentAsString("FileName", "");
									if(xr.ReadToNextSibling("FileURL"))
									{
										patchinfo.csFileURL = xr.ReadElementContentAsString("FileURL", "");
									}
								}
								lPatch = lPatchVer;
								if(xr.ReadToNextSibling("DownloadName", ""))
								{
									patchinfo.csDownloadName = xr.ReadElementContentAsString("DownloadName", "");
									if(xr.ReadToNextSibling("DownloadURL", ""))
									{
										patchinfo.csDownloadURL = xr.ReadElementContentAsString("DownloadURL", "");
									}
								}
							}
						}
					}
					
				}

			}
			
			// For the main tool the best patch goes to m_latestPatch; a related tool takes the
			// patch in place of its release when the patch's base release is at least that
			// release.
			if(0 != patchinfo.lLatestVersion)
			{
				if(bMain)
					m_latestPatch = patchinfo;
				else if((0 != patchinfo.lLatestVersion) &&
				    ((patchinfo.lLatestVersion & 0xFFFFFFFFFFFF0000) >= vinfo.lLatestVersion))
					vinfo = patchinfo;
			}
			return 0;
		}

		/// <summary>
		/// Packs a version string into major&lt;&lt;48 | minor&lt;&lt;32 | build&lt;&lt;16 |
		/// revision after trimming 'V', 'v' and spaces from both ends. Example: 'V1.2.3' gives
		/// 0x0001000200030000. With bPatch, a three-part string yields only its third number and a
		/// one-part string its only number. Other part counts and text that does not parse give 0.
		/// </summary>
		private ulong ScanVersionNumber(string strVer, bool bPatch, ref StreamWriter sw)
		{
			try
			{
				string			sprefix = "Vv ";
				strVer = strVer.Trim(sprefix.ToCharArray());
				string[] arrVer = strVer.Split('.');
				if(3 == arrVer.Length)
				{
					if(bPatch)
					{
						return Convert.ToUInt64(arrVer[2]);
					}
					else
						return Convert.ToUInt64(arrVer[0]) << 48 | Convert.ToUInt64(arrVer[1]) << 32
							| Convert.ToUInt64(arrVer[2]) << 16 ;
				}
				else if(4 == arrVer.Length)
				{
					// An empty fourth part, as in '1.2.3.', counts as revision 0.
					if(0 == arrVer[3].Length)
						arrVer[3] = "0";
					return Convert.ToUInt64(arrVer[0]) << 48 | Convert.ToUInt64(arrVer[1]) << 32
						| Convert.ToUInt64(arrVer[2]) << 16 | Convert.ToUInt64(arrVer[3]);
				}
				else if(1 == arrVer.Length)
				{
					if(bPatch)
						return Convert.ToUInt64(arrVer[0]);
				}
				return 0;
			}
			catch(Exception e)
			{
				if(null != sw)
				{
					sw.WriteLine("* * Format error occurred while parsing XML file.2 \n");
					sw.WriteLine(e.Message);
				}
				return 0;
			}
		}
		
		/// <summary>
		/// 此函数用来写入检查周期
		/// </summary>
		/// <param name="iPeriod">周期值</param>
		public bool RestoreRegPeriod(ref int iPeriod)
		{
			// Uses the key path from the last CheckVersion call; any registry error, including a
			// missing key, returns false.
			try
			{
				RegistryKey rKey	= Registry.CurrentUser.OpenSubKey(m_regPath, true);
				if(rKey != null)
				{
					rKey.SetValue("CheckPeriod",	iPeriod, RegistryValueKind.DWord);
				}
				rKey.Close();
			}
			catch(Exception)
			{
				return false;
			}
			return true;
		}
	}
}

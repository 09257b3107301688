/*
 * Runs a staged network diagnosis for a game client and reports each finding to a form and,
 * optionally, to a remote collector. The constructor reads URLs and the current version from ini
 * files under an install root derived from the startup path. QueryServerList then fills two server
 * lists from downloaded XML and sets the config-error flags, and StartDiagnotor runs the checks in
 * order: local adapters, then public web hosts, then game servers, patches and traceroutes,
 * stopping early when a stage fails. Every message passes through AddResult, which sends text to
 * the form and adds known keys into a packed ResultCode, while PostData gathers measurements that
 * UploadData posts as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Xml;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Runtime.Serialization.Json;
using System.Runtime.InteropServices;
using System.Management;

namespace DtwsNetDiagnotor
{
    public class Worker
    {
        /// <summary>
        /// Runs HTTP requests (GET, HEAD, POST) and TCP connects; an empty string from its HttpGet
        /// or HttpPost is treated as failure throughout.
        /// </summary>
        private NetHelper m_netHelper;
        /// <summary>
        /// Runs shell command lines synchronously and returns their output, which the regex helpers
        /// below parse.
        /// </summary>
        private CmdHelper m_CmdHelper;

        /// <summary>
        /// Install root: the startup directory with its last 11 characters removed; the relative
        /// ini paths below are appended to it.
        /// </summary>
        private string m_szStartupPath;
        /// <summary>
        /// Keyed by server ID from the main server list; when an ID repeats, the first entry is
        /// kept.
        /// </summary>
        private Dictionary<int, ServerInfo> m_tServerList;
		/// <summary>
		/// Filled from the second list, duplicates kept; StartDiagnotor walks it when the form's
		/// selected ID is -1.
		/// </summary>
		private List<ServerInfo> m_tGksServerList;

        /// <summary>
        /// Only adapters that report at least one IP, one gateway and one DNS server are kept; Init
        /// replaces the list on each run.
        /// </summary>
        private List<NetAdapterInfo> m_tNetAdapterList;
        private string m_szUpdateUrl;
        private string m_szServerListUrl;
        private string m_szGksServerListUrl;
        private string m_szCurVersion;

        private DtwsNetDiagnotorForm m_Form;

        private PostData m_PostData;

		private ResultCode m_ResultCode;

        /// <summary>
        /// Set by QueryServerList and read by DiagnotorServer; Init leaves both flags as they are.
        /// </summary>
        private bool m_bMissConfigFile ;
        private bool m_bErrorConfigFile ;

		/// <summary>
		/// True when the form's selected server ID is -1, which switches DiagnotorServer to skip
		/// the config checks.
		/// </summary>
		private bool m_bIsDiagnotorGks;

		/// <summary>
		/// Each path starts with a backslash so it can be appended directly to m_szStartupPath.
		/// </summary>
		private static String szUpdateURLIniFile = @"\var\gac\Url.ini";
		private static String szDefaultSelectServer = @"\var\gac\SelectServerl.txt";
		private static String szVersionIniFile = @"\var\gac\update.ini";

		/// <summary>
		/// Maps a host to trace to the PostData field name that SetTracertResult fills;
		/// Dictionary.Add throws on a repeated host, so each host may be added only once per run.
		/// </summary>
		private Dictionary<string, string> m_tTracertHostList;

		/// <summary>
		/// While true, AddResult drops every message, so neither the form nor the result code sees
		/// it.
		/// </summary>
		private bool m_bFilterResult;

		/// <summary>
		/// Set by ExtractRes: the temporary guide executable and the folder it unpacks into, both
		/// under TEMP.
		/// </summary>
		private string szGuideExe;
		private string szGuideFileDir;


		/// <summary>
		/// Serialized by getJsonByObject, so the property names become the JSON keys of the upload.
		/// </summary>
		public class PostData
		{
			/// <summary>
			/// -1 marks a time or ping that was not measured; port_connect is not set here and
			/// stays false until a port check runs.
			/// </summary>
			public PostData()
			{
				product = "dt2";
				start_type = 0;
				ipconfig = "";
				time_visit163 = -1;
				time_visitbaidu = -1;
				time_visitqq = -1;
				download_server_list = false;
				server_name = "";
				server_ip = "";
				server_port = 0;
				ping_lost = "";
				ping = -1;
				downloadpatch = false;
				tracert = "";
				traceroute_patch = "";
				traceroute163 = "";
				traceroutebaidu = "";
				tracerouteqq = "";
				login_server_connect = false;
			}
			public string product { get; set; }
			public string ipconfig { get; set; }

			public int start_type { get; set; }

			public int time_visit163 { get; set; }
			public int time_visitbaidu { get; set; }
			public int time_visitqq { get; set; }

			public bool download_server_list { get; set; }
			public string server_name { get; set; }
			public string server_ip { get; set; }
			public int server_port { get; set; }

			public string ping_lost { get; set; }
			public int ping { get; set; }

			public bool port_connect { get; set; }

			public bool downloadpatch { get; set; }
			public string tracert { get; set; }
			public string traceroute_patch { get; set; }
			public string traceroute163 { get; set; }
			public string traceroutebaidu { get; set; }
			public string tracerouteqq { get; set; }

			public bool login_server_connect { get; set; }

		}

		/// <summary>
		/// Packs every reported error key into one integer and holds the key-to-text and
		/// key-to-guide-page tables.
		/// </summary>
		public class ResultCode
		{
			private int nCode;

			/// <summary>
			/// These tables are static, so each new ResultCode rebuilds them and Worker reads them
			/// through the type; they exist only after the first instance is built.
			/// </summary>
			public static Dictionary<string, int> m_ErrorValueDef { get; set; }
			public static Dictionary<string, string> m_ErrorValueStr { get; set; }
			public static Dictionary<string, string> m_ErrorValue2Solution { get; set; }

			public ResultCode()
			{
				m_ErrorValueDef = new Dictionary<string, int>();
				m_ErrorValueDef["#ErrorCannotReachGateway"] = 101;
				m_ErrorValueDef["#ErrorGatewayPingLost"] = 102;
				m_ErrorValueDef["#ErrorDns"] = 103;

				m_ErrorValueDef["#ErrorNetConfig"] = 201;

				m_ErrorValueDef["#ErrorHttp"] = 301;
				m_ErrorValueDef["#WarningHttp"] = 302;

				m_ErrorValueDef["#ErrorMissConfig"] = 401;
				m_ErrorValueDef["#ErrorConfig"] = 402;

				m_ErrorValueDef["#ErrorDownloadServerIni"] = 501;

				m_ErrorValueDef["#WarningServerPingLost"] = 601;
				m_ErrorValueDef["#WarningServerPingLag"] = 602;
				m_ErrorValueDef["#ErrorCannotReachServer"] = 603;
				m_ErrorValueDef["#ErrorServerPort"] = 604;

				m_ErrorValueDef["#ErrorCrossNet"] = 701;

				m_ErrorValueDef["#ErrorPatchListDownload"] = 801;
				m_ErrorValueDef["#ErrorPatchDownload"] = 802;

				m_ErrorValueStr = new Dictionary<string, string>();
				m_ErrorValueStr["#ErrorCannotReachGateway"] = "无法连接到网关（路由器）。";
				m_ErrorValueStr["#ErrorGatewayPingLost"] = "到网关（路由器）的线路有丢包，通信质量较差。";
				m_ErrorValueStr["#ErrorDns"] = "域名解析（DNS）无法正常工作。";

				m_ErrorValueStr["#ErrorNetConfig"] = "没有正确设置本地网络。";

				m_ErrorValueStr["#ErrorHttp"] = "外网网站（HTTP）访问不正常。";
				m_ErrorValueStr["#WarningHttp"] = "外网网站（HTTP）访问缓慢。";

				m_ErrorValueStr["#ErrorMissConfig"] = "找不到配置文件：";
				m_ErrorValueStr["#ErrorConfig"] = "无法解析游戏配置文件：";

				m_ErrorValueStr["#ErrorDownloadServerIni"] = "无法下载服务器列表。";

				m_ErrorValueStr["#WarningServerPingLost"] = "到服务器的网络存在丢包问题。";
				m_ErrorValueStr["#WarningServerPingLag"] = "到服务器的网络响应缓慢。";
				m_ErrorValueStr["#ErrorCannotReachServer"] = "无法连接到服务器。";
				m_ErrorValueStr["#ErrorServerPort"] = "无法连接到服务器的游戏端口。";

				m_ErrorValueStr["#ErrorCrossNet"] = @"服务器跨网。";

				m_ErrorValueStr["#ErrorPatchListDownload"] = @"无法下载补丁列表。";
				m_ErrorValueStr["#ErrorPatchDownload"] = @"无法下载补丁。";
	
				// Only four keys have a guide page, so a "key&suffix" message given to AddResult
				// must use one of these four keys.
				m_ErrorValue2Solution = new Dictionary<string, string>();
				m_ErrorValue2Solution["#ErrorCannotReachGateway"] = @"NetRepairGuide\ErrorCannotReachGateway.htm";
				m_ErrorValue2Solution["#ErrorDns"] = @"NetRepairGuide\ErrorDns.htm";
				m_ErrorValue2Solution["#ErrorHttp"] = @"NetRepairGuide\ErrorHttp.htm";
				m_ErrorValue2Solution["#ErrorNetConfig"] = @"NetRepairGuide\ErrorCannotReachGateway.htm";
			}

			/// <summary>
			/// A key not in m_ErrorValueDef is ignored, so plain text messages and section headings
			/// leave the code unchanged.
			/// </summary>
			public void SetResult(String szError)
			{
				if (m_ErrorValueDef.ContainsKey(szError))
				{
					int n = m_ErrorValueDef[szError];
					int nGroup = n / 100;
					int value = n % 100;

					// Each definition is read as a decimal group (hundreds) and a value
					// (remainder), and the value is shifted by group-1. For example, 101
					// gives 1<<0=1, 201 gives 1<<1=2, 301 gives 1<<2=4, and 604
					// gives 4<<5=128. Codes are added, so reporting the same key twice adds it
					// twice.
					nCode = nCode + (value << (nGroup - 1));
				}
			}

			/// <summary>
			/// The sum is printed as eight hex digits; for example 101 then 103 give 1 + 3 = 4 and
			/// the result "c00000004".
			/// </summary>
			public String GetResultCode()
			{
				return "c" + nCode.ToString("X8");
			}
		}
		public delegate void ExcuteCMDEndEventHandler(string szResult);

		/// <summary>
		/// One game server: a Socket of Type "R" fills the RCP address and port, and any other type
		/// fills the game address and port.
		/// </summary>
		public class ServerInfo
		{
			public ServerInfo()
			{
			}


			public int nServerID { get; set; }
			public string szServerName { get; set; }
			public string szServerAddr { get; set; }
			public string szRCPAddr { get; set; }

			public int nServerPort { get; set; }
			public int nRCPPort { get; set; }
		}

		/// <summary>
		/// nType selects the target list in HandleXMLNode: 1 for the main list, 2 for the second
		/// list.
		/// </summary>
		private delegate void HandleXMLNodeHandler(XmlNode node, int nType);

		public class NetAdapterInfo
		{
			public List<string> tIPAddress { get; set; }
			public List<string> tGateAddress { get; set; }
			public List<string> tDNSServerSerchOrder { get; set; }

			public NetAdapterInfo()
			{
				tIPAddress = new List<string>();
				tGateAddress = new List<string>();
				tDNSServerSerchOrder = new List<string>();
			}
		}


		public Worker(DtwsNetDiagnotorForm form)
        {
            m_netHelper = new NetHelper();
			m_CmdHelper = new CmdHelper();
            m_PostData = new PostData();
            m_ResultCode = new ResultCode();

			m_szStartupPath = Application.StartupPath;
			// Substring throws if the startup path is shorter than 11 characters; Init repeats
			// this derivation on each run.
			m_szStartupPath = m_szStartupPath.Substring(0, m_szStartupPath.Length - 11);

            m_bMissConfigFile = false;
            m_bErrorConfigFile = false;

            m_tServerList = new Dictionary<int, ServerInfo>();
			m_tNetAdapterList = new List<NetAdapterInfo>();

			m_tGksServerList = new List<ServerInfo>();

            // A missing file or key yields "", which QueryServerList and DiagnotorUpdate treat as
            // "not configured".
            m_szUpdateUrl = GetIniFileValue(m_szStartupPath + szUpdateURLIniFile, "Setting", "UpdateURL", "");
            m_szServerListUrl = GetIniFileValue(m_szStartupPath + szUpdateURLIniFile, "Setting", "ServerListURL", "");
			// This URL is fixed in code rather than read from Url.ini.
			m_szGksServerListUrl = "http://update.example/gkslist.txt";
            m_szCurVersion = GetIniFileValue(m_szStartupPath + szVersionIniFile, "Setting", "Version", "");

			m_bIsDiagnotorGks = false;

			m_Form = form;
			
			m_tTracertHostList = new Dictionary<string,string>();
        }

        /// <summary>
        /// Falls back to the key itself, so plain text and headings pass through unchanged.
        /// </summary>
        private string GetErrorStr(String szResultDef)
        {
			if ( ResultCode.m_ErrorValueStr.ContainsKey(szResultDef) )
			{
				return ResultCode.m_ErrorValueStr[szResultDef]; 
			}

			return szResultDef;
        }

        /// <summary>
        /// A message is either "key&amp;suffix" or a key or plain text; szExtraData is appended
        /// only in the second form.
        /// </summary>
        public void AddResult(string szResult, string szExtraData = "")
        {
			if (m_bFilterResult == true)
			{
				return;
			}

            string [] tResult = szResult.Split('&');
            // For "#ErrorDns&" plus a four-character suffix, the form shows the DNS message
            // followed by the suffix, highlights the last 4 characters and links them to the key's
            // guide page.
            if (tResult.Length == 2)
            {
                m_ResultCode.SetResult(tResult[0]);

                string szNewResult = ResultCode.m_ErrorValueStr[tResult[0]] + tResult[1];

				string szSolutionFile = ResultCode.m_ErrorValue2Solution[tResult[0]];

                m_Form.AddResult(szNewResult, szNewResult.Length-4, 4, szSolutionFile);
            }
            else
            {
                m_ResultCode.SetResult(szResult);

                m_Form.AddResult(GetErrorStr(szResult) + szExtraData, 0, 0, "");
            }
        }


        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, Byte[] retVal, int size, string filePath);
        private string GetIniFileValue(string file, string section, string key, string szDefault)
        {
            Byte[] Buffer = new Byte[255];
            int bufLen = 0;

            // GetUpperBound(0) is 254, so at most 254 bytes are requested from the 255-byte
            // buffer.
            bufLen = GetPrivateProfileString(section, key, szDefault, Buffer, Buffer.GetUpperBound(0), file);

            // A key that is absent returns the default; with the default "" the length is 0 and ""
            // comes back.
            if (bufLen > 0)
            {
                return Encoding.Default.GetString(Buffer, 0, bufLen);
            }

            return "";
        }

        /// <summary>
        /// Hosts that fail this check are neither pinged nor traced; the empty output then parses
        /// to -1 everywhere.
        /// </summary>
        private static bool IsValidHost(string szHost)
        {
            return Uri.CheckHostName(szHost) != UriHostNameType.Unknown;
        }

        /// <summary>
        /// Builds one ServerInfo from a Server element's ServerId and Name attributes and its
        /// Socket children; a missing attribute or a non-numeric ID or port throws.
        /// </summary>
        private void HandleXMLNode(XmlNode node, int nType)
        {
            int nServerID = int.Parse(node.SelectSingleNode("@ServerId").InnerText);
            string serverName = node.SelectSingleNode("@Name").InnerText;

            ServerInfo si = new ServerInfo();
            si.nServerID = nServerID;
            si.szServerName = serverName;

            XmlNodeList nodeList = node.SelectNodes("Socket");
            // A later Socket of the same kind overwrites an earlier one, so the last one wins.
            foreach (XmlNode childNode in nodeList)
            {
                string addr = childNode.SelectSingleNode("@Address").InnerText;
                int port = int.Parse(childNode.SelectSingleNode("@Port").InnerText);
                string szType = childNode.SelectSingleNode("@Type").InnerText;
                if (szType == "R")
                {
                    si.szRCPAddr = addr;
                    si.nRCPPort = port;
                }
                else
                {
                    si.szServerAddr = addr;
                    si.nServerPort = port;
                }
            }

            if (nType == 1)
            {
                if (!m_tServerList.ContainsKey(nServerID))
                {
                    m_tServerList.Add(nServerID, si);
                }
            }
            else if (nType == 2)
            {
                m_tGksServerList.Add(si);
            }
        }

        /// <summary>
        /// Runs the handler on every node the XPath selects under the root; malformed XML throws
        /// out of LoadXml to the caller.
        /// </summary>
        private void ReadXml(string szSourceXmlStr, string szXPath, HandleXMLNodeHandler handler, int nType)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities in the downloaded XML are not fetched.
            doc.XmlResolver = null;
            doc.LoadXml(szSourceXmlStr);

            XmlElement rootNode = null;
            rootNode = doc.DocumentElement;

            XmlNodeList elemList = null;
            elemList = rootNode.SelectNodes(szXPath);
            foreach (XmlNode childNode in elemList)
            {
                handler(childNode, nType);
            }
        }

        /// <summary>
        /// Must run before StartDiagnotor, since it fills both server lists and sets the config
        /// flags that DiagnotorServer reports.
        /// </summary>
        public void QueryServerList() 
        {
            HandleXMLNodeHandler handler = new HandleXMLNodeHandler(HandleXMLNode);

			// The second list is fetched whether or not Url.ini is usable; an empty reply leaves
			// it empty.
			String szGksResult = m_netHelper.HttpGet(m_szGksServerListUrl, 20000, "", "");
			if (szGksResult != "")
			{
				// Only Server elements under an Area whose Name attribute equals the fixed name go
				// into the second list.
				ReadXml(szGksResult, "//Area[@Name=\"公共\"]/Server", handler, 2);
			}

			// Inside this branch the URL is empty, so the error flag is set every time; the
			// missing flag is added only when the file itself is absent.
			if ( m_szServerListUrl.Length == 0)
			{
				if (!System.IO.File.Exists(m_szStartupPath + szUpdateURLIniFile))
				{
					m_bMissConfigFile = true;
					AddResult("#ErrorMissConfig", "Url.ini");
				}
				if (m_szServerListUrl == "")
				{
					m_bErrorConfigFile = true;
					AddResult("#ErrorConfig", "Url.ini");
				}

				return;
			}

            String szResult = m_netHelper.HttpGet(m_szServerListUrl, 20000, "<username>", "<password>");
            // A failed download leaves m_tServerList empty, which DiagnotorServer later reports as
            // a server-list download error.
            if (szResult == "")
            {
                return;
            }

            ReadXml(szResult, "//Area/Server", handler, 1);
        }

        /// <summary>
        /// Reads only the first line and takes its first space-separated token as the ID; a missing
        /// file, an empty file or a non-numeric token gives -1.
        /// </summary>
        public int GetDefaultServerID()
        {
			String strFilePath = m_szStartupPath + szDefaultSelectServer;

			int nServerID = -1;
            System.IO.StreamReader objReader = null;

            try
            {
                objReader = new System.IO.StreamReader(strFilePath, Encoding.Default);

                string sLine;
                while ((sLine = objReader.ReadLine()) != null)
                {
                    string [] tList = sLine.Split(' ');
                    nServerID = int.Parse(tList[0]);
	                break;
                }
            }
			catch(Exception)
			{
			}
            finally
            {
                if (objReader != null) objReader.Close();
            }

            return nServerID;
        }

        public Dictionary<int, ServerInfo> GetServerList()
        {
            return m_tServerList;
        }

        /// <summary>
        /// Appends to m_tNetAdapterList, so it relies on Init having replaced the list before each
        /// run.
        /// </summary>
        private void GetNetAdapterInfo()
        {
            string query = "SELECT * FROM Win32_NetworkAdapterConfiguration where IPEnabled = True";
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
            ManagementObjectCollection objCol = searcher.Get(); 

			foreach (ManagementObject objMO in objCol)
            {
                NetAdapterInfo info = new NetAdapterInfo();

                string[] result;

                result = objMO["IPAddress"] as string[];
                if (result != null)
                {
                    foreach (string szIP in result)
                    {
                        info.tIPAddress.Add(szIP);
                    }
                }

                result = objMO["DefaultIPGateway"] as string[];
                if (result != null)
                {
                    foreach (string szIP in result)
                    {
                        info.tGateAddress.Add(szIP);
                    }
                }

                result = objMO["DNSServerSearchOrder"] as string[];
                if (result != null)
                {
                    foreach (string szIP in result)
                    {
                        info.tDNSServerSerchOrder.Add(szIP);
                    }
                }

                if (info.tDNSServerSerchOrder.Count > 0 
                    && info.tGateAddress.Count > 0 
                    && info.tIPAddress.Count > 0)
                {
                    m_tNetAdapterList.Add( info );
                }
            }
        }

        /// <summary>
        /// szKey is a regex pattern; the first capture group of the first match is returned, or ""
        /// when nothing matches.
        /// </summary>
        private string GetValueByKey(string szScr, string szKey)
        {
            string szResult = "";
            Regex reg = new Regex(szKey);
            if (reg.IsMatch(szScr))
            {
                szResult = reg.Match(szScr).Groups[1].Value;
            }
            return szResult;
        }

        /// <summary>
        /// An empty or non-numeric capture makes int.Parse throw, which yields nDefault; for
        /// "Received = 4" the result is 4, and with no such label it is -1.
        /// </summary>
        private int GetIntValueByKey(string szScr, string szKey, int nDefault)
        {
            int nResult = nDefault;
			try
			{
				nResult = int.Parse(GetValueByKey(szScr, szKey));
			}
			catch (System.Exception)
			{
				nResult = nDefault;
			}
			
           
            return nResult;
        }

        private void OnCmdExcuteEnd(string szResult)
        {
        }

		/// <summary>
		/// Returns false when no usable adapter exists or the local setup is judged broken;
		/// StartDiagnotor stops the run in that case.
		/// </summary>
		private bool DiagnotorNetAdapterInfo()
		{
			GetNetAdapterInfo();

			if (m_tNetAdapterList.Count == 0)
			{
				AddResult("#ErrorNetConfig&解决方案");
				return false;
			}

			List<bool> gateway_reach_list = new List<bool>();
			List<bool> gateway_lost_list = new List<bool>();
			List<bool> dns_work_list = new List<bool>();

			Parallel.ForEach(m_tNetAdapterList, nai =>
			{
				// network reacheable
				string szCmd = @"chcp 437 && ping " + nai.tGateAddress[0];
				string szPingResult = m_CmdHelper.SyncExcuteCmd(szCmd);

				int nReceived = GetIntValueByKey(szPingResult, "Received = ([0-9]+)", -1);
				int nLost = GetIntValueByKey(szPingResult, "Lost = ([0-9]+)", -1);
                
                // dns check
				bool bDnsWork = false;
				// DNS is tested only when the gateway answered, so an unreachable gateway also
				// counts as DNS not working.
				if (nReceived > 0 && nai.tDNSServerSerchOrder.Count > 0)
				{
					// bDnsWork is only ever set to true from these parallel lookups, so one
					// working DNS server is enough.
					Parallel.ForEach(nai.tDNSServerSerchOrder, szDNS =>
					{
						string szDnsCmd = @"chcp 437 && nslookup 163.com " + szDNS;
						string szDnsResult = m_CmdHelper.SyncExcuteCmd(szDnsCmd);

						// Both a name and an "Addresses:" line with an IPv4 value must be found
						// for a lookup to count.
						string szName = GetValueByKey(szDnsResult, @"Name:\s+([0-9]+[\.][a-z]+)");
						string szAddr = GetValueByKey(szDnsResult, @"Addresses:\s+([0-9]+[\.][0-9]+[\.][0-9]+[\.][0-9]+)");

						if (szName != "" && szAddr != "")
						{
							bDnsWork = true;
						}
					});
				}

				// All three adds happen under one lock, so the entries for one adapter share the
				// same index in each list.
				lock (gateway_reach_list)
				{
					gateway_reach_list.Add(nReceived > 0);
					gateway_lost_list.Add(nLost > 0);
					dns_work_list.Add(bDnsWork);
				}
			});
			
			bool bNetConfigIsOK = true;

			// With one adapter its settings are listed and gateway or DNS failures fail the check,
			// while packet loss only warns; with several adapters, one adapter that reaches its
			// gateway and resolves names is enough.
			if (m_tNetAdapterList.Count == 1)
			{
				AddResult("IP设置:" + string.Join(",",m_tNetAdapterList.ElementAt(0).tIPAddress.ToArray()));
				AddResult("网关(路由器)设置:" + string.Join(",",m_tNetAdapterList.ElementAt(0).tGateAddress.ToArray()));
				AddResult("域名解析(DNS)设置:" + string.Join(",",m_tNetAdapterList.ElementAt(0).tDNSServerSerchOrder.ToArray()));

				if (gateway_reach_list[0] )
				{
					if (gateway_lost_list[0])
					{
						AddResult("#ErrorGatewayPingLost");
					}
					else
					{
						AddResult("到网关（路由器）的网络通畅。");
					}
				}
				else
				{
					AddResult("#ErrorCannotReachGateway&解决方案");
					bNetConfigIsOK = false;
				}

				if (dns_work_list[0])
				{
					AddResult("域名解析（DNS）正常工作。");
				}
				else
				{
					AddResult("#ErrorDns&解决方案");
					bNetConfigIsOK = false;
				}
			}
			else
			{
				bNetConfigIsOK = false;
				for (int n = 0; n < m_tNetAdapterList.Count; ++n)
				{
					if (gateway_reach_list[n] && dns_work_list[n])
					{
						bNetConfigIsOK = true;
						break;
					}
				}
			}

			if (bNetConfigIsOK)
			{
				AddResult("本地网络设置正确。");

				return true;
			}
			else
			{
				AddResult("#ErrorNetConfig&解决方案");
				return false;
			}
		}

        /// <summary>
        /// Any host other than the first two goes to the third field.
        /// </summary>
        private void SetPostDataVisitTime(string szurl, int nTime)
        {
            if (szurl == "www.163.com")
            {
                m_PostData.time_visit163 = nTime;
            }
            else if (szurl == "www.qq.com")
            {
                m_PostData.time_visitqq = nTime;
            }
            else
            {
                m_PostData.time_visitbaidu = nTime;
            }
        }

		/// <summary>
		/// Names that match none of the five fields are ignored.
		/// </summary>
		private void SetTracertResult(string szHost, string szTracerResult)
		{
			if (szHost == "traceroutebaidu")
			{
				m_PostData.traceroutebaidu = szTracerResult;
			}
			else if (szHost == "traceroute163")
			{
				m_PostData.traceroute163 = szTracerResult;
			}
			else if (szHost == "tracerouteqq")
			{
				m_PostData.tracerouteqq = szTracerResult;
			}
			else if (szHost == "tracert")
			{
				m_PostData.tracert = szTracerResult;
			}
			else if (szHost == "traceroute_patch")
			{
				m_PostData.traceroute_patch = szTracerResult;
			}
		}

		/// <summary>
		/// Success is judged by the ping average, not by HTTP; the HEAD status only decides whether
		/// the time is recorded. Averages of 30, 600 and -1 give ok=2 and fast=1, so a warning is
		/// shown and true is returned.
		/// </summary>
		private bool DiagnotorNetWork()
		{
			string[] server_list = { "www.163.com", "www.qq.com", "www.baidu.com" };
			int http_ok_count = 0;
			int http_fast_count = 0;
			Parallel.ForEach(server_list, szUrl =>
			{
				System.Net.HttpStatusCode code = m_netHelper.HttpHead("http://" + szUrl, 60000);
				string szPingResult = m_CmdHelper.SyncExcuteCmd(@"chcp 437 && ping " + szUrl);
				int nTime = GetIntValueByKey(szPingResult, "Average = ([0-9]+)", -1);
				if (nTime > 0)
				{
					// The lambda runs in parallel, so the counters are updated with Interlocked.
					Interlocked.Increment(ref http_ok_count);

					if (nTime < 500)
					{
						Interlocked.Increment(ref http_fast_count);
					}
				}

				if (code == HttpStatusCode.OK)
				{
					SetPostDataVisitTime(szUrl, nTime);
				}
				else
				{
					SetPostDataVisitTime(szUrl, -1);
				}

			});

			// Fails when at most one of the three hosts answered ping, and the run stops there.
			if (http_ok_count <= 1)
			{
				AddResult("#ErrorHttp&解决方案");
				return false;
			}
			else if (http_fast_count <= 1)
			{
				AddResult("#WarningHttp");
			}
			else
			{
				AddResult("外网网站（HTTP）访问正常。");
			}

			return true;
		}

		/// <summary>
		/// Same ping and port sequence as DiagnotorServer but takes the server from the form's
		/// selection in m_tServerList, and returns true once the server answers ping, whatever the
		/// port result.
		/// </summary>
		private bool DiagnotorGksServer()
		{
			System.Console.WriteLine(m_Form.GetSelectServerName());

			m_PostData.download_server_list = true;

			int nServerID = m_Form.GetSelectServerID();

			ServerInfo si = m_tServerList[nServerID];
			if (si == null)
			{
				return false;
			}

			AddResult("选择的服务器:" + si.szServerName);
            AddResult("服务器IP:" + si.szServerAddr);

			string szCmd = @"chcp 437 && ping " + si.szServerAddr;
            string szPingResult = IsValidHost(si.szServerAddr) ? m_CmdHelper.SyncExcuteCmd(szCmd) : "";

            int nSent = GetIntValueByKey(szPingResult, "Sent = ([0-9]+)", -1);
            int nReceived = GetIntValueByKey(szPingResult, "Received = ([0-9]+)", -1);
            int nLost = GetIntValueByKey(szPingResult, "Lost = ([0-9]+)", -1);
            int nAverage = GetIntValueByKey(szPingResult, "Average = ([0-9]+)", -1);

			m_PostData.server_name = si.szServerName;
            m_PostData.server_port = si.nServerPort;
            m_PostData.server_ip = si.szServerAddr;
            m_PostData.ping_lost = nLost + "/" + nSent;
            m_PostData.ping = nAverage;

			bool bServerNetworkActive = true;
			bool bServerPingOk = false;
			if (nLost == 0)
			{
				bServerPingOk = true;
			}
			else if (nLost > 0)
			{
				if (nReceived == 0)
				{
					AddResult("#ErrorCannotReachServer");
					bServerNetworkActive = false;
				}
				else
				{
					AddResult("#WarningServerPingLost");
				}
			}
			else
			{
				bServerNetworkActive = false;
				AddResult("#ErrorCannotReachServer");
			}

			if (nAverage > 100)
			{
				AddResult("#WarningServerPingLag");
			}
            else
            {
                AddResult("到服务器的网络耗时：" + nAverage + "ms");
            }

			if (bServerPingOk)
			{
				AddResult("到服务器的网络通畅。");
			}

			if (bServerNetworkActive == false)
			{
				return false;
			}

			// 检查跨网问题
			m_netHelper.HttpPost(@"http://diag.example/client/crossnetwork",
					@"application/x-www-form-urlencoded", "server_ip=" + si.szServerAddr, 10000);

			bool bConnectOk = m_netHelper.TcpConnect(si.szServerAddr, si.nServerPort);

            m_PostData.port_connect = bConnectOk;

			if (bConnectOk)
			{
                AddResult("可以连接到服务器的游戏端口。");
			}
			else
			{
				AddResult("#ErrorServerPort");
			}

			return true;
		}

		/// <summary>
		/// Returns false on config errors, an empty list, a null server, no ping reply or a closed
		/// port; otherwise it returns true only when no ping packet was lost.
		/// </summary>
		private bool DiagnotorServer(ServerInfo si)
        {
			// In second-list mode the servers did not come from Url.ini, so the config and list
			// checks are skipped.
			if (m_bIsDiagnotorGks)
			{
				m_PostData.download_server_list = true;
			}
			else
			{
				m_PostData.download_server_list = false;

				if (m_bMissConfigFile)
				{
					AddResult("#ErrorMissConfig", "Url.ini");
					return false;
				}
				if (m_bErrorConfigFile)
				{
					AddResult("#ErrorConfig", "Url.ini");
					return false;
				}

				if (m_tServerList.Count == 0)
				{
					AddResult("#ErrorDownloadServerIni");
					return false;
				}

				m_PostData.download_server_list = true;

			}

			if (si == null)
			{
				return false;
			}

			AddResult("选择的服务器:" + si.szServerName);
			AddResult("服务器IP:" + si.szServerAddr);

            string szCmd = @"chcp 437 && ping " + si.szServerAddr;
            string szPingResult = IsValidHost(si.szServerAddr) ? m_CmdHelper.SyncExcuteCmd(szCmd) : "";

            // When ping did not run, every value is -1 and the final else marks the server
            // unreachable.
            int nSent = GetIntValueByKey(szPingResult, "Sent = ([0-9]+)", -1);
            int nReceived = GetIntValueByKey(szPingResult, "Received = ([0-9]+)", -1);
            int nLost = GetIntValueByKey(szPingResult, "Lost = ([0-9]+)", -1);
            int nAverage = GetIntValueByKey(szPingResult, "Average = ([0-9]+)", -1);
            
            m_PostData.server_name = si.szServerName;
            m_PostData.server_port = si.nServerPort;
            m_PostData.server_ip = si.szServerAddr;
            // Recorded as lost/sent, for example "0/4", or "-1/-1" when ping output was missing.
            m_PostData.ping_lost = nLost + "/" + nSent;
            m_PostData.ping = nAverage;
			
            bool bServerNetworkActive = true;
			bool bServerPingOk = false;
			// With Sent 4, Received 2, Lost 2 only a loss warning is shown and the checks go on;
			// with Received 0 the server is unreachable.
			if (nLost == 0)
			{
                bServerPingOk = true;
			}
			else if (nLost > 0)
			{
				if (nReceived == 0)
				{
					AddResult("#ErrorCannotReachServer");
					bServerNetworkActive = false;
				}
				else
				{
					AddResult("#WarningServerPingLost");
				}
			}
			else
			{
				bServerNetworkActive = false;
				AddResult("#ErrorCannotReachServer");
			}

			if (nAverage > 100)
			{
				AddResult("#WarningServerPingLag");
			}
            else
            {
                AddResult("到服务器的网络耗时：" + nAverage + "ms");
            }
            

			if (bServerPingOk)
			{
				AddResult("到服务器的网络通畅。");
			}

			if (bServerNetworkActive == false)
			{
				return false;
			}

			// 检查跨网问题
			m_netHelper.HttpPost(@"http://diag.example/client/crossnetwork",
					@"application/x-www-form-urlencoded", "server_ip=" + si.szServerAddr, 10000);

            bool bConnectOk = m_netHelper.TcpConnect(si.szServerAddr, si.nServerPort);
            
            m_PostData.port_connect = bConnectOk;

			if (bConnectOk)
			{
                AddResult("可以连接到服务器的游戏端口。");
			}
			else
			{
				AddResult("#ErrorServerPort");
                return false;
			}
            
			return bServerPingOk;
		}

		/// <summary>
		/// Returns false only when no update URL is set, the patch list cannot be downloaded or no
		/// patch qualifies; failed patch downloads still return true and are recorded in
		/// downloadpatch.
		/// </summary>
		private bool DiagnotorUpdate()
		{
			m_PostData.downloadpatch = false;

			if (m_szUpdateUrl == "")
			{
				return false;
			}

			string szPatchListContent = m_netHelper.HttpGet(m_szUpdateUrl, 60000, "", "");
			if (szPatchListContent == "")
			{
				AddResult("#ErrorPatchListDownload");
				return false;
			}

			List<string> tPatchUrlList = new List<string>();

			string[] line = szPatchListContent.Split('\n');
			string szPatchUrlHost = @"http://patch.example/";

			int nLastVersion = 0;
			// The third dot-separated part of the version is compared, so "a.b.372" gives 372;
			// values below 360 are raised to 360, and an empty version leaves 0 so every listed
			// patch qualifies.
			if (m_szCurVersion.Length > 0)
			{
				nLastVersion = int.Parse(m_szCurVersion.Split('.')[2]);
				if (nLastVersion < 360)
				{
					nLastVersion = 360;
				}
			}

			foreach (string ls in line)
			{
				if (ls == "")
				{
					continue;
				}

				string[] vs = ls.Split(' ');

				// Lines starting with '#' are directives, not patches; each other line's first
				// token must have at least three dot-separated parts, or parsing throws.
				if ( ls[0] != '#' )
				{
					int nVersion = int.Parse(vs[0].Split('.')[2]);
					if (nVersion >= nLastVersion)
					{
						string szPatchID = "patch" + vs[0] + ".dtws";
						tPatchUrlList.Add(szPatchID);
					}
				}

				// "#httpurl <base>" replaces the patch base URL for all patches, because the HEAD
				// requests run only after the whole list is read.
				if (vs[0] == "#httpurl")
				{
					szPatchUrlHost = vs[1];
				}
			}

			if (tPatchUrlList.Count == 0)
			{
				AddResult("#ErrorPatchDownload");
				return false;
			}

			bool has_patch_error = false;
			Parallel.ForEach(tPatchUrlList, item =>
				{
					HttpStatusCode patch_code = m_netHelper.HttpHead(szPatchUrlHost + item, 60000);
					if (patch_code != HttpStatusCode.OK)
					{
						// Written from parallel threads but only ever set to true, so any failed
						// HEAD marks the result.
						has_patch_error = true;
					}
				});

			if (has_patch_error)
			{
				AddResult("#ErrorPatchDownload");
			}
			else
			{
				AddResult("下载补丁正常");
			}

			m_tTracertHostList.Add(szPatchUrlHost.Substring(7, szPatchUrlHost.Length-8), "traceroute_patch");

			m_PostData.downloadpatch = !has_patch_error;

			return true;
		}

		private static string getJsonByObject(object obj)
		{
			// DataContractJsonSerializer writes the public properties of the runtime type; the
			// stream is rewound and copied whole, then decoded as UTF-8.
			DataContractJsonSerializer serializer = new DataContractJsonSerializer(obj.GetType());
			MemoryStream ms= new MemoryStream();
			serializer.WriteObject(ms, obj);
			byte[] jsonDataBytes = new byte[ms.Length];
			ms.Position = 0;
			ms.Read(jsonDataBytes, 0, (int)ms.Length);
			return Encoding.UTF8.GetString(jsonDataBytes);
		}

		/// <summary>
		/// Fills ipconfig and the web-host traceroutes; adding the three fixed hosts twice in one
		/// run would throw, so StartDiagnotor calls this at most once per run.
		/// </summary>
		private void GetCommonUploadData()
		{
			m_PostData.ipconfig = m_CmdHelper.SyncExcuteCmd(@"chcp 437 && ipconfig /all");

			m_tTracertHostList.Add(@"www.163.com", "traceroute163");
			m_tTracertHostList.Add(@"www.qq.com", "tracerouteqq");
			m_tTracertHostList.Add(@"www.baidu.com", "traceroutebaidu");

			foreach(KeyValuePair<string, string> item in m_tTracertHostList)
			{
				// -d skips reverse name lookups on each hop.
				string result = IsValidHost(item.Key) ? m_CmdHelper.SyncExcuteCmd(@"chcp 437 && tracert -d " + item.Key) : "";
				SetTracertResult(item.Value, result);
			}
		}

		private void UploadData()
		{
			// The server traced is the last one DiagnotorServer recorded in m_PostData.
			if (m_PostData.server_ip != "" && IsValidHost(m_PostData.server_ip))
			{
				string szTracertResult = m_CmdHelper.SyncExcuteCmd(@"chcp 437 && tracert -d " + m_PostData.server_ip);
				SetTracertResult("tracert", szTracertResult);
			}

			string szPostData = getJsonByObject(m_PostData);

			string szErrorCode = m_netHelper.HttpPost(@"http://diag.example/client/upload/", @"application/json", szPostData, 30000);

			// HttpPost returns "" when no reply came, and then the local result code is shown.
			ShowErrorCode(szErrorCode == "" ? null : szErrorCode);
		}

		/// <summary>
		/// Neither label is a known key, so the code is shown as appended text and the packed code
		/// itself is not changed.
		/// </summary>
		public void ShowErrorCode(string szServerErrorCode = null)
		{
			AddResult("\n");
			if (szServerErrorCode == null)
			{
				AddResult("诊断结果代码：", m_ResultCode.GetResultCode());
			}
			else
			{
				AddResult("诊断结果代码：", szServerErrorCode);
			}
		}

		/// <summary>
		/// This resets the per-run state so that repeated runs start clean. The server lists and
		/// the Url.ini flags are not reset here because QueryServerList fills them.
		/// </summary>
		private void Init()
		{
            // A fresh ResultCode zeroes the packed code and also rebuilds the shared static
            // tables.
            m_ResultCode = new ResultCode();

			m_szStartupPath = Application.StartupPath;
			m_szStartupPath = m_szStartupPath.Substring(0, m_szStartupPath.Length - 11);

			m_tNetAdapterList = new List<NetAdapterInfo>();

            m_szUpdateUrl = GetIniFileValue(m_szStartupPath + szUpdateURLIniFile, "Setting", "UpdateURL", "");
            m_szServerListUrl = GetIniFileValue(m_szStartupPath + szUpdateURLIniFile, "Setting", "ServerListURL", "");
            m_szGksServerListUrl = "http://update.example/gkslist.txt";
            m_szCurVersion = GetIniFileValue(m_szStartupPath + szVersionIniFile, "Setting", "Version", "");

			m_bIsDiagnotorGks = false;

			m_tTracertHostList = new Dictionary<string, string>();
		}

		/// <summary>
		/// Runs the three stages in order, closing early with the local result code when the first
		/// or second stage fails; OnDiagnotorFinished is called on every path.
		/// </summary>
		public void StartDiagnotor()
        {
			Init();

			m_bFilterResult = false;

		    bool bIsOk = true;
			m_Form.SetStatus("检测第一项 内部网络");

			AddResult("#内部网络");
			AddResult("\n");

			m_Form.AddProgress(5);

            bIsOk = DiagnotorNetAdapterInfo();
            
			m_Form.AddProgress(15);

			if (!bIsOk)
			{
                ShowErrorCode();

                m_Form.OnDiagnotorFinished();
				return;
			}

			m_Form.SetStatus("检测第二项 外部网络");

			AddResult("\n");
			AddResult("#外部网络");
			AddResult("\n");

			// 检查外网网络连接
			bIsOk = DiagnotorNetWork();
            
			m_Form.AddProgress(20);

			// eg:无法访问163.com
			if (!bIsOk)
			{
                ShowErrorCode();

                m_Form.OnDiagnotorFinished();
				return;
			}

			m_Form.SetStatus("检测第三项 游戏服务");

			AddResult("\n");
			AddResult("#游戏服务");
			AddResult("\n");

			// ID -1 selects the second list: every server in it is checked quietly and only
			// failures are uploaded.
			m_bIsDiagnotorGks = m_Form.GetSelectServerID() == -1;
			if (m_bIsDiagnotorGks)
			{

				AddResult("选择的服务器:" + m_Form.GetSelectServerName());

				bool bAllServerOk = true;
				DiagnotorUpdate();

				m_Form.AddProgress(10);

				m_Form.AddProgress(10);

				// Filtering hides each server's per-step messages and keeps them out of the packed
				// code.
				m_bFilterResult = true;
				bool upload_data = false;

				foreach(ServerInfo si in m_tGksServerList)
				{
					m_bFilterResult = true;
					bIsOk = DiagnotorServer(si);
					// Cleared before the upload so UploadData's result code reaches the form.
					m_bFilterResult = false;

					if (!bIsOk)
					{
						if (upload_data == false)
						{
							GetCommonUploadData();
							upload_data = true;
						}

						// Each failing server posts its own JSON, carrying that server's ping and
						// port fields.
						UploadData();
						bAllServerOk = false;
					}

					m_Form.AddProgress(2);
				}

				m_bFilterResult = false;

				m_Form.AddProgress(100);

				if (bAllServerOk)
				{
					m_Form.AddResult("到服务器的网络通畅。", 0, 0, "");
					m_Form.SetStatus("检测完毕，网络正常");
				}
				else
				{
					m_Form.SetStatus("检测完毕");
				}
			}
			else
			{
				// 检查游戏服务器
				ServerInfo si = null;
				// An unknown ID leaves si null, so DiagnotorServer returns false after its config
				// checks.
				if (m_tServerList.ContainsKey(m_Form.GetSelectServerID()))
				{
					si = m_tServerList[m_Form.GetSelectServerID()];
				}

				bIsOk = DiagnotorServer(si);

				m_Form.AddProgress(10);

				// &= does not short-circuit, so the patch check runs even when the server check
				// failed.
				bIsOk &= DiagnotorUpdate();

				m_Form.AddProgress(30);

				m_Form.SetStatus("分析网络节点信息 需要几分钟");

				AddResult("\n");
				AddResult("#分析网络节点信息\n");
				AddResult("\n");

				// In this mode data is always uploaded, and the server's code or the local code is
				// shown.
				GetCommonUploadData();
				UploadData();

				m_Form.AddProgress(100);

				if ( bIsOk )
				{
					m_Form.SetStatus("检测完毕，网络正常");
				}
				else
				{
					m_Form.SetStatus("检测完毕");
				}
			}

			m_Form.OnDiagnotorFinished();
        }


		/// <summary>
		/// Unpacks the embedded guide archive into TEMP; the resource name is the assembly name
		/// plus ".NetRepairGuide.exe".
		/// </summary>
		public void ExtractRes()
		{
			System.Reflection.Assembly a = System.Reflection.Assembly.GetExecutingAssembly(); 
			System.IO.Stream st = a.GetManifestResourceStream(a.GetName().Name + ".NetRepairGuide.exe"); 
			byte[] b = new byte[st.Length]; 
			st.Read(b, 0, (int)st.Length);

			szGuideExe = System.Environment.GetEnvironmentVariable("TEMP") + @"\NetRepairGuide.exe";
			szGuideFileDir = System.Environment.GetEnvironmentVariable("TEMP") + @"\NetRepairGuide\";

			System.IO.File.WriteAllBytes(szGuideExe, b);
			// cmd /C drops a line's first and last quotes, so a line that starts with a quoted path
			// is quoted once more.
			m_CmdHelper.SyncExcuteCmd("\"\"" + szGuideExe + "\" -y -o\"" + szGuideFileDir +"\" && del \"" + szGuideExe + "\"\"");
		}

		/// <summary>
		/// Does nothing unless ExtractRes has set the folder in this session.
		/// </summary>
		public void deleteTempFile()
		{
			if (szGuideFileDir != null && szGuideFileDir != "")
			{
				m_CmdHelper.SyncExcuteCmd(@"rmdir /S/q """ + szGuideFileDir + @"""");
			}
		}

		/// <summary>
		/// szLink is a path from m_ErrorValue2Solution relative to the guide folder; the archive is
		/// unpacked again whenever that page is missing.
		/// </summary>
		public void OpenSolution(string szLink)
		{
			if (szGuideFileDir == null || szGuideFileDir == "")
			{
				ExtractRes();
			}

			string szSolution = szGuideFileDir + szLink;
			if(!System.IO.File.Exists(szSolution))
			{
				ExtractRes();
			}
			// The first quoted word is start's window title, so the quoted page follows an empty one.
			m_CmdHelper.SyncExcuteCmd(@"start """" """ + szSolution + @"""");
		}
	}

}

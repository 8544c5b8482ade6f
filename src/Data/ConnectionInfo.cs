using System;
using System.Globalization;
using System.Net;

namespace Ixdalin.Vms.Client.MonitorWallControl.Data
{
	/// <summary>
	/// This class is used to handle the ip-address from the command line.
	/// Create one instance at the beginning of the monitor wall app and use 
	/// the method 'GetIpAddressAndPortNo()' for unique server identification.
	/// </summary>
	internal class ConnectionInfo
	{
		/// Delimiter: username and password in the connection string.
		/// For example: admin@127.0.0.1 or admin:123456@127.0.0.1
		private const string DelimiterPw = "@";

		/// Delimiter: protocol prefix in the connection string
		private const string DelimiterProtocoll = "://";

		/// Delimiter: port number in the connection string.
		/// char for search 
		private const char DelimiterPortNo = ':';

		/// Delimiter: username and password in the connection string
		/// For example: admin:123456
		private const string DelimiterNamePw = ":";

		private string ipAddress;
		private uint portNo;

		#region Public properties
		/// <summary>
		/// User name as parsed from the connection string
		/// </summary>
		internal string UserName { get; private set; }

		/// <summary>
		/// Password as parsed from the connection string
		/// </summary>
		internal string Password { get; private set; }

		/// <summary>
		/// Obtains the IpAddress and PortNo in a combined string, eg "127.0.1:999", depending on its availability
		/// </summary>
		internal string IpAddressAndPortNo
		{
			get
			{
				// Port 0 means no port was parsed, so only the address is returned, without ":0".
				if (portNo > 0)
				{
					return string.Format("{0}:{1}", ipAddress, portNo);
				}

				return ipAddress;
			}
		}

		#endregion



		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="connectionString"></param>
		internal ConnectionInfo(string connectionString)
		{
			InitFromConnectionString(connectionString);
		}

		/// <summary>
		/// Parse the connection string and fill the properties.
		/// </summary>
		/// <param name="connectionString"></param>
		private void InitFromConnectionString(string connectionString)
		{
			ipAddress = string.Empty;
			portNo = 0;
			UserName = string.Empty;
			Password = string.Empty;

			if (string.IsNullOrEmpty(connectionString))
			{
				return;
			}

			ParseConnectionString(connectionString);

			// Only text that starts with a digit takes the IP path. Text that starts with a
			// letter, including an IPv6 address such as "abcd::1", is handled as a host name
			// below.
			var isIpV4 = true;
			var isIpAddressPart = true;
			var ipCharCount = -1;
			var isIpAddressAndPortNo = false;
			var isIpAddress = false;
			var ipAddressLower = ipAddress.ToLower();
			foreach (var ch in ipAddressLower)
			{
				++ipCharCount;
				if (ch == '.' && isIpV4)
				{
					isIpAddressPart = false;
					continue;
				}

				if (ch == ':' && isIpAddressPart)
				{
					isIpV4 = false;
					continue;
				}

				if (char.IsDigit(ch))
				{
					if (ipCharCount == 0)
					{
						isIpAddress = true;
					}

					continue;
				}

				// IPv4 or IPv6 - no other characters allowed
				// an IPv4 address followed by a port number is allowed
				//   abcd:ef::007/128  is allowed
				// ?!#@ is not allowed
				if (isIpAddressPart)
				{
					if (ch == 'a' || ch == 'b' || ch == 'c' || ch == 'd' || ch == 'e' || ch == 'f')
					{
						// hexadecimal chars not allowed for IP-4 addresses
						isIpV4 = false;
						continue;
					}
				}

				// ipCharCount now points at the first character that does not belong to the
				// address. If the loop ends without a break, nothing is cut off. A letter there
				// makes a digit-led text a host name, such as "1stserver".
				isIpAddress = isIpAddress && !char.IsLetter(ch);
				isIpAddressAndPortNo = true;
				break;
			}


			string portNoString = string.Empty;

			if (isIpAddress)
			{
				if (isIpAddressAndPortNo && ipCharCount > -1 && ipCharCount < ipAddress.Length)
				{
					if (isIpV4 && ipAddress[ipCharCount] == ':')
					{
						portNoString = ipAddress.Substring(ipCharCount + 1);
					}

					ipAddress = ipAddress.Remove(ipCharCount);
				}

				IPAddress ipAddr;
				// A digit-led string that does not parse as an address clears both the address and
				// the port. IpAddressAndPortNo is then empty.
				if (!IPAddress.TryParse(ipAddress, out ipAddr))
				{
					ipAddress = string.Empty;
					portNoString = string.Empty;
				}
				else
				{
					// The address is stored in the normalized form that IPAddress gives.
					ipAddress = ipAddr.ToString();
				}
			}
			else
			{
				// This should be a domain (e.g. https://host/path/page.aspx)
				// which results should be like host

				// 127.0.0.1:443
				var portPos = ipAddress.IndexOf(DelimiterPortNo);
				if (portPos > -1)
				{
					// Example: "host:443/path" gives port text "443/path". ParsePortNo keeps only
					// the leading digits, 443.
					portNoString = ipAddress.Remove(0,   portPos + 1);
				}

				// IndexOfAny
				var delimiterProtocollArray = new[] { DelimiterPortNo, '/' };
				portPos = ipAddress.IndexOfAny(delimiterProtocollArray);
				if (portPos > -1)
				{
					// The host ends at the first ':' or '/'. Example: "host/path/page.aspx"
					// becomes "host".
					ipAddress = ipAddress.Remove(portPos);
				}
			}

			// If port no is 0 (e.g. if no port No is specified), 
			// instead of :0 only the ip-address will be returned.
			portNo = ParsePortNo(portNoString);
		}

		/// <summary>
		/// Parses the username, password and Ip adress(plus port number) out of the connection string.
		/// </summary>
		/// <param name="connectionString">Should look like: "[https://[username[:password]@]]127.0.0.1[:80]"</param>
		private void ParseConnectionString(string connectionString)
		{
			ipAddress = connectionString;

			var delimiterPwPos = ipAddress.LastIndexOf(DelimiterPw, StringComparison.OrdinalIgnoreCase);
			var delimiterProtocollPos = ipAddress.IndexOf(DelimiterProtocoll, StringComparison.OrdinalIgnoreCase);

			if (delimiterPwPos > -1)
			{
				// DelimiterPw found in connection string
				// Remove password from connectionString
				ipAddress = connectionString.Remove(0, delimiterPwPos + DelimiterPw.Length);

				// Without a protocol prefix the credentials start at the beginning of the string.
				if (delimiterProtocollPos < delimiterPwPos)
				{
					var delimiterProtocollEndPos = delimiterProtocollPos > -1 ? delimiterProtocollPos + DelimiterProtocoll.Length : 0;
					var delimiterProtocollLen = delimiterPwPos - delimiterProtocollEndPos;
					var namePlusPassword = connectionString.Substring(delimiterProtocollEndPos, delimiterProtocollLen);

					var posPw = namePlusPassword.IndexOf(DelimiterNamePw, StringComparison.OrdinalIgnoreCase);
					if (posPw > -1)
					{
						// username:password Found
						UserName = namePlusPassword.Remove(posPw);
						Password = namePlusPassword.Remove(0, posPw + DelimiterNamePw.Length);
					}
					else
					{
						// username only  
						UserName = namePlusPassword;
					}
				}
			}
			else if (delimiterProtocollPos > -1)
			{
				// No credentials: only the protocol prefix is removed.
				ipAddress = connectionString.Remove(0, delimiterProtocollPos + DelimiterProtocoll.Length);
			}

			// now result should be:  "127.0.0.1[:80]"		
		}

		/// <summary>
		/// Parses the Port-Number
		/// </summary>
		/// <param name="stringToParse"></param>
		/// <returns></returns>
		private static uint ParsePortNo(string stringToParse)
		{
			if (string.IsNullOrEmpty(stringToParse))
			{
				return 0;
			}

			var result = stringToParse;
			var iStringPos = -1;
			var numberIsBroken = false;
			foreach (var ch in stringToParse)
			{
				++iStringPos;
				if (!char.IsDigit(ch))
				{
					numberIsBroken = true;
					break;
				}
			}

			if (numberIsBroken)
			{
				// The text does not start with a digit, so there is no port.
				if (iStringPos == 0)
				{
					return 0;
				}

				result = stringToParse.Remove(iStringPos);
			}

			uint portNumber = 0;
			try
			{
				// A run of digits that does not fit into a uint throws here and gives 0.
				portNumber = Convert.ToUInt32(result, CultureInfo.InvariantCulture);
			}
			catch (Exception)
			{
				portNumber = 0;
			}

			return portNumber;
		}
	}
}

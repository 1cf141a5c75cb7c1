/*
 * Static helpers that share only the read-only Caratteri alphabet. They cover a Win32 window
 * lookup, gzip text decoding, reads and deletes under one vendor key in the 64-bit HKLM registry
 * view, a PostgreSQL table check, code derivation and validation, and IPv4 and TCP probes. The
 * registry readers chain: the image folder falls back to the install folder, which comes from a
 * two-step COM class lookup.
 */
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

public class Tools
{
    /// <summary>
    /// Returns the first top-level window, in EnumWindows order, owned by any process with this
    /// name (no .exe suffix); it may be hidden or not the real main window. Zero means no such
    /// process or window.
    /// </summary>
    public static nint GetMainWindowHandle(string processName)
    {
        Process[] processes = Process.GetProcessesByName(processName);

        foreach (Process process in processes)
        {
            nint mainHandle = IntPtr.Zero;
            // Runs synchronously for each window; returning false stops at the first match, which
            // is kept in the captured mainHandle.
            EnumWindows(delegate (nint hWnd, nint lParam)
            {
                GetWindowThreadProcessId(hWnd, out uint processId);
                if (processId == process.Id)
                {
                    mainHandle = hWnd;
                    return false; // Stop enumeration
                }
                return true;
            }, IntPtr.Zero);

            if (mainHandle != IntPtr.Zero)
            {
                return mainHandle;
            }
        }

        return IntPtr.Zero;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    /// <summary>
    /// Gunzips the ByteString bytes and reads them as text, as UTF-8 unless a byte-order mark says
    /// otherwise; bytes that are not gzip make the read throw.
    /// </summary>
    public static String convertByteStringToStringN(ByteString data)
    {
        string retValue;
        using (var input = new MemoryStream(data.ToByteArray()))
        using (var gzip = new GZipStream(input, CompressionMode.Decompress))
        using (var reader = new StreamReader(gzip))
        {
            retValue = reader.ReadToEnd();
            reader.Close();
            gzip.Close();
        }
        return retValue;
    }
    /// <summary>
    /// key is appended directly to the base path, so it must start with a backslash (as "\OPZIONI")
    /// or be empty; a missing subkey or value is ignored.
    /// </summary>
    public static void RemoveValueFromReg(string key, string val)
    {

        RegistryKey regBase = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        RegistryKey regLMachine = regBase;

        if (regLMachine != null)
        {
            regLMachine = regLMachine.OpenSubKey(@"SOFTWARE\Millennium-Teltaza" + key, true);
        }

        if (regLMachine != null)
        {
            regLMachine.DeleteValue(val, false);
            regLMachine.Close();
        }
        regBase?.Close();

    }


    /// <summary>
    /// A missing subkey, missing value or empty string all give defaultValue; a value of a
    /// non-string registry type fails the (String) cast.
    /// </summary>
    public static String getValueFromReg(String key, String val, String defaultValue = "")
    {
        string retValue = "";
        RegistryKey regBase = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        RegistryKey regLMachine = regBase;
        if (regLMachine != null)
        {
            regLMachine = regLMachine.OpenSubKey(@"SOFTWARE\Millennium-Teltaza" + key);
        }
        if (regLMachine != null)
        {
            retValue = (String)regLMachine.GetValue(val);
            regLMachine.Close();
        }
        regBase?.Close();

        return string.IsNullOrEmpty(retValue) ? defaultValue : retValue;
    }

    /// <summary>
    /// The invalid set depends on the OS; on Windows "a:b?.txt" becomes "a_b_.txt".
    /// </summary>
    public static string SanitizeFileName(string fileName)
    {
        // Escape any invalid characters for regex(disk and file system)
        string invalidChars = Regex.Escape(new string(Path.GetInvalidFileNameChars()));

        // Define the regex pattern to match illegal characters
        string invalidRegStr = $"[{invalidChars}]";

        // Replace illegal characters with an underscore(or you can choose another character)
        return Regex.Replace(fileName, invalidRegStr, replacement: "_");
    }

    /// <summary>
    /// Removes only the first case-sensitive, culture-compared match: "abcabc" minus "bc" gives
    /// "aabc". An empty toRemove leaves source as is.
    /// </summary>
    public static string RemoveString(string source, string toRemove)
    {
        int index = source.IndexOf(toRemove);
        return index < 0 ? source : source.Remove(index, toRemove.Length);
    }

    /// <summary>
    /// Matches table_name in any schema visible to the already open connection, comparing exactly,
    /// so a table created unquoted as MyTable must be passed as mytable. COUNT(*) always returns
    /// one row, so Read is not checked.
    /// </summary>
    public static Boolean checkTableExists(NpgsqlConnection connection, string tablename)
    {
        Boolean exists = false;
        using (var cmd = new NpgsqlCommand(@"SELECT COUNT(*) FROM information_schema.tables 
 WHERE table_name = @tablename", connection))
        {
            cmd.Parameters.AddWithValue("tablename", (object)tablename ?? DBNull.Value);
            using (NpgsqlDataReader reader = cmd.ExecuteReader())
            {
                reader.Read();
                if (reader.GetInt32(0) >= 1)
                {
                    exists = true;
                }
            }
        }
        return exists;
    }

    /// <summary>
    /// Reads a class id from the ProgID's CLSID default value, then that class's LocalServer32
    /// default value (the server executable path). It then cuts out the executable name to leave
    /// the folder with its trailing backslash. The cut needs an exact-case match, and a missing
    /// value gives an empty string.
    /// </summary>
    public static String getMillewinPath()
    {
        String MillewinPath = "";
        RegistryKey regBase = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        RegistryKey regLMachine = regBase;
        if (regLMachine != null)
        {
            regLMachine = regLMachine.OpenSubKey(@"Software\Classes\Millewin.Server\CLSID");
        }

        if (regLMachine != null)
        {
            MillewinPath = (String)regLMachine.GetValue("");
            regLMachine.Close();
        }

        if (MillewinPath != null)
        {
            // Starts again from the HKLM base, because the first subkey is already closed.
            regLMachine = regBase;
            if (regLMachine != null)
            {
                regLMachine = regLMachine.OpenSubKey(@"Software\Classes\CLSID\" + MillewinPath + @"\LocalServer32");
            }

            if (regLMachine != null)
            {
                MillewinPath = (String)regLMachine.GetValue("");
                regLMachine.Close();
            }
        }
        regBase?.Close();
        return RemoveString(MillewinPath ?? "", "MILLEPAT.EXE");
    }

    /// <summary>
    /// ImgDir under \OPZIONI wins when set, else the install folder plus IMMAGINI. A trailing
    /// backslash is ensured, so two empty lookups give the relative IMMAGINI\.
    /// </summary>
    public static String getMillewinImgdir()
    {
        String retValue = getValueFromReg(@"\OPZIONI", @"ImgDir", "");

        if (retValue == string.Empty) retValue = getMillewinPath() + @"IMMAGINI";
        if (!retValue.EndsWith(@"\")) retValue += "\\";

        return retValue;
    }

    /// <summary>
    /// True only for the exact text "yes" at the vendor base key; an absent value or "Yes" gives
    /// false.
    /// </summary>
    public static Boolean checkMPA()
    {
        return getValueFromReg(string.Empty, "PRC_modalità_portatile", "no") == "yes";
    }

    private static String Caratteri = "1A2B3C4D5E6F7G8H9MXNJPKQYRWSTUVZ";

    /// <summary>
    /// Derives a five-symbol prefix from the first five characters of CodiceMille, reading them
    /// last to first and shifting each by its step number before mapping into Caratteri. The demo
    /// code, matched ignoring case, gives a fixed prefix. Shorter input throws from Substring.
    /// </summary>
    public static void cc_prefisso(string CodiceMille, ref String sPrefisso)
    {
        String aParole, sParola;
        int nInd, nPos, nParola;
        int nCars = Caratteri.Length;

        if (CodiceMille.ToUpper() == "DEMO_WIN")
        {
            sPrefisso = "DEMO_";
            return;
        }

        aParole = CodiceMille.Substring(0, 5);
        nInd = aParole.IndexOf('-');

        // Matricole più lunghe di 5 caratteri
        if (nInd > 0) aParole = aParole.Substring(0, nInd);

        // Restores length five after a hyphen cut: "AB-12" becomes "AB" plus three spaces.
        aParole = aParole.PadRight(5, ' ');

        sPrefisso = "";
        for (nInd = 1; nInd <= 5; nInd++)
        {
            // Caratteri has 32 symbols, so the index stays in 0 to 31, and step nInd reads index
            // 5-nInd. For example, 'A' (65) at step 1 gives (65+1)%32+1 = 3, so Caratteri[2]; a
            // padding space (32) at step n gives index n.
            nPos = (aParole.Substring(5 - nInd, 1)[0] + nInd) % nCars + 1;
            sParola = Caratteri[nPos - 1].ToString();
            sPrefisso = sPrefisso + sParola;
        }
    }

    /// <summary>
    /// Sums the codes of the first six characters (six are required) and maps the sum modulo 32 to
    /// one Caratteri symbol. For example, six '1's (49) sum to 294, 294 % 32 = 6, so index 6.
    /// </summary>
    public static void cc_ckSum(string sPrefisso6, ref String sCk)
    {
        int nLetto = 0;
        int nCars = Caratteri.Length;

        for (int i = 0; i < 6; i++)
            nLetto = nLetto + sPrefisso6[i];

        nLetto = (nLetto % nCars) + 1;
        sCk = Caratteri[nLetto - 1].ToString();
    }

    /// <summary>
    /// Valid when the first five characters of codeConcentratore equal the prefix derived from
    /// codiceMille, or when the whole code is in the fixed list, comparing exactly and
    /// case-sensitively. A code shorter than five characters throws before the list is checked.
    /// </summary>
    public static Boolean cc_valido(String codiceMille, String codeConcentratore)
    {
        Boolean retVal = false;
        String codeComposition = "";
        String allowedCode = "QPJSYQ5|KS8WY4W|4RJY5VJ|HGPWR5U|88UHY4W|HYW6R1M|NWSQTUX|P7NQD61|7KHWWYM|RB3XRMV|XPQ7WDF|ANQQHRF|XER7VT9|JM9HR61|S4SR41M|28H6WZR|2QJ44PC|HNGNY3Q|Y78WDBC|K7D4UHQ|KXTCR7B|JYTPVUX|XER7VT9|AYRH45U|RDF9TE8|RRGNQ61|AERUMWM";

        cc_prefisso(codiceMille, ref codeComposition);
        String packCode = codeConcentratore.Substring(0, 5);

        if ((codeComposition == packCode) || Array.IndexOf(allowedCode.Split('|'), codeConcentratore) >= 0) retVal = true;

        return retVal;
    }

    /// <summary>
    /// Collects IPv4 addresses of up, non-loopback interfaces, keeping duplicates. Exceptions go to
    /// the logger, or to the console without one, and addresses already found are kept. An empty
    /// result becomes the single text "No IP found", which callers must not treat as an address.
    /// </summary>
    public static List<String> GetAllLocalIpAddresses(ILogger _logger = null)
    {
        List<String> ipAddresses = new List<string>();
        try
        {
            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface netInterface in networkInterfaces)
            {
                if (netInterface.OperationalStatus == OperationalStatus.Up && netInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    IPInterfaceProperties properties = netInterface.GetIPProperties();
                    UnicastIPAddressInformationCollection unicastAddresses = properties.UnicastAddresses;

                    foreach (UnicastIPAddressInformation unicastAddress in unicastAddresses)
                    {
                        if (unicastAddress.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            ipAddresses.Add(unicastAddress.Address.ToString());
                        }
                    }
                }
            }
        }
        catch (NetworkInformationException ex)
        {
            if (_logger == null)
                Console.WriteLine("Error accessing network information: " + ex.Message);
            else
                _logger.LogError("Error accessing network information: " + ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            if (_logger == null)
                Console.WriteLine("Insufficient permissions to access network information: " + ex.Message);
            else
                _logger.LogError("Insufficient permissions to access network information: " + ex.Message);
        }
        catch (Exception ex)
        {
            if (_logger == null)
                Console.WriteLine("Unexpected error: " + ex.Message);
            else
                _logger.LogError("Unexpected error: " + ex.Message);
        }

        if (ipAddresses.Count == 0)
            ipAddresses.Add("No IP found"); // Add a message if no IPs are found


        return ipAddresses;
    }

    /// <summary>
    /// Uses up Ethernet and Wi-Fi interfaces only, skipping descriptions containing vpn, virtual or
    /// loopback in any case and link-local 169.254 addresses. Both lists keep first-seen order
    /// without duplicates, and exceptions are not caught.
    /// </summary>
    public static List<string> GetLocalSubnets(out List<string> localIPAddresses)
    {
        localIPAddresses = new List<string>();
        var subnets = new List<string>();

        // Ottiene tutte le interfacce di rete
        NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();

        foreach (NetworkInterface ni in interfaces)
        {
            if (ni.OperationalStatus == OperationalStatus.Up)
            {
                // Controlla se è un'interfaccia Ethernet o Wireless e se non è una VPN
                if ((ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet || ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) &&
                    !ni.Description.ToLower().Contains("vpn") && !ni.Description.ToLower().Contains("virtual") && !ni.Description.ToLower().Contains("loopback"))
                {
                    foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                    {
                        // Solo indirizzi IPv4 che non iniziano con '169.254.'
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork && !ip.Address.ToString().StartsWith("169.254."))
                        {
                            var ipAddress = ip.Address.ToString();
                            if (!localIPAddresses.Contains(ipAddress))
                            {
                                localIPAddresses.Add(ipAddress);
                            }

                            // Ottiene e cattura la sottorete
                            string subnet = GetSubnetFromIPAddress(ipAddress, ip.IPv4Mask.ToString());
                            if (!subnets.Contains(subnet))
                            {
                                subnets.Add(subnet);
                            }
                        }
                    }
                }
            }
        }

        return subnets;
    }

    public static string GetSubnetFromIPAddress(string ip, string subnetMask)
    {
        string[] ipParts = ip.Split('.');
        string[] maskParts = subnetMask.Split('.');

        string[] subnetParts = new string[4];
        for (int i = 0; i < 4; i++)
        {
            subnetParts[i] = (int.Parse(ipParts[i]) & int.Parse(maskParts[i])).ToString();
        }

        return subnetParts[0] + "." + subnetParts[1] + "." + subnetParts[2] + ".";
    }

    /// <summary>
    /// Waits up to timeout milliseconds for the async connect; on expiry it returns false and
    /// disposal closes the socket. A refused connection rethrows from EndConnect and, like a bad
    /// host, ends in the catch as false.
    /// </summary>
    public static bool IsPortOpen(string ip, int port, int timeout)
    {
        try
        {
            using (TcpClient tcpClient = new TcpClient())
            {
                IAsyncResult result = tcpClient.BeginConnect(ip, port, null, null);
                bool success = result.AsyncWaitHandle.WaitOne(timeout);

                if (!success)
                {
                    return false; // Timeout occurred
                }

                tcpClient.EndConnect(result);
                return true; // Port is open
            }
        }
        catch
        {
            return false; // An exception occurred, port is closed
        }
    }

}

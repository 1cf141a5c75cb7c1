/*
 * xUnit tests for static helpers on Tools: licence-code refusal, registry reads with a default and
 * value removal, subnet prefixes and TCP port probing, filename and string cleanup, gzip
 * ByteString decoding, and hex string extensions. The registry test creates its own subkey under
 * HKLM and deletes it in finally, so it needs write access there.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Google.Protobuf;
using Microsoft.Win32;
using Xunit;

public class ToolsTests
{
    [Fact]
    public void Licence_code_that_does_not_match_is_refused()
    {
        Assert.False(Tools.cc_valido("ABC12-0001", "ZZZZZ99"));
        Assert.False(Tools.cc_valido("DEMO_WIN", "DEMOX99"));
    }

    [Fact]
    public void Registry_values_are_read_with_a_default_and_removed()
    {
        // Tools is called with the relative path @"\TEST" and is expected to read and remove
        // values in this key.
        RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Millennium-Teltaza\TEST");
        try
        {
            Assert.Equal("none", Tools.getValueFromReg(@"\TEST", "valore", "none"));
            key.SetValue("valore", "uno");
            Assert.Equal("uno", Tools.getValueFromReg(@"\TEST", "valore", "none"));
            Tools.RemoveValueFromReg(@"\TEST", "valore");
            Assert.Equal("none", Tools.getValueFromReg(@"\TEST", "valore", "none"));
            Assert.False(Tools.checkMPA());
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKey(@"SOFTWARE\Millennium-Teltaza\TEST");
        }
    }

    [Fact]
    public void Network_helpers_find_subnets_addresses_and_open_ports()
    {
        Assert.Equal("10.1.2.", Tools.GetSubnetFromIPAddress("10.1.2.77", "255.255.255.0"));
        Assert.NotEmpty(Tools.GetAllLocalIpAddresses());
        // Port 0 lets the operating system pick a free port.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Assert.True(Tools.IsPortOpen("localhost", port, 2000));
        listener.Stop();
        // After Stop nothing listens on the port, so the probe must fail.
        Assert.False(Tools.IsPortOpen("localhost", port, 2000));
    }

    [Fact]
    public void File_and_data_helpers()
    {
        // Both '/' and '\0' become '_'.
        Assert.Equal("a_b_c.txt", Tools.SanitizeFileName("a/b\0c.txt"));
        Assert.Equal("MILLEWIN\\", Tools.RemoveString("MILLEWIN\\MILLEPAT.EXE", "MILLEPAT.EXE"));
        Assert.Equal("abc", Tools.RemoveString("abc", "x"));

        MemoryStream zipped = new MemoryStream();
        // Disposing the GZipStream before ToArray flushes the gzip trailer into the buffer.
        using (GZipStream gzip = new GZipStream(zipped, CompressionMode.Compress))
            gzip.Write(Encoding.UTF8.GetBytes("dati"), 0, 4);
        Assert.Equal("dati", Tools.convertByteStringToStringN(ByteString.CopyFrom(zipped.ToArray())));

        // Each character becomes two hex digits, as 'P' becomes 50 and '0' becomes 30.
        Assert.Equal("50303031", "P001".StringToHex());
        Assert.Equal("P001", "50303031".HexToString());
    }
}

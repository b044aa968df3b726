namespace Synemex.Tenant.Data.Interfaces;
public interface IVirusScanService
{
    /// <summary>
    /// An instance property, so each implementation supplies its own error text.
    /// </summary>
    string VIRUS_SCAN_ERROR_STRING { get; }

    /// <summary>
    /// This function takes in a stream and has it scanned for viruses
    /// There are two well defined (under the assumption peices are working correctly) behaviours
    /// 1. We run into errors/issues connecting to the server. In this we will throw an IOException
    /// 2. The stream is scanned and we recieve a response back. In this scenario, we return a tuple that represents the scan result and the memory stream that was scanned
    /// </summary>
    /// <exception cref="IOException"></exception>
    Task<(bool,byte[])> ScanAsync(byte[] streamToScan);
    /// <summary>
    /// Takes base64 text in place of bytes and returns the same tuple shape as ScanAsync.
    /// </summary>
    Task<(bool,byte[])> ScanBase64Async(string streamToScan);
}

// STAND-IN. This is not the maker's licence client: that library and its licence web service
// cannot be had. It holds only the members that jalraNix calls, and every call is refused, as the
// server would refuse an unknown client: Status.IsOk is always false. Nothing may make it answer OK.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace dgLic
{
    /// <summary>
    /// The outcome of a call to the licence service.
    /// </summary>
    public class QuasalorLicApiStatus
    {
        public bool IsOk { get; set; }
        public string Status { get; set; }
    }

    /// <summary>
    /// What every answer of the licence service carries.
    /// </summary>
    public class QuasalorLicApiResponse
    {
        public QuasalorLicApiStatus Status { get; set; }
    }

    public class QuasalorLicApiResponse_Login : QuasalorLicApiResponse
    {
        public string SessionId { get; set; }
    }

    public class QuasalorLicApiResponse_CheckDevice : QuasalorLicApiResponse
    {
        public string CustomerName { get; set; }
        public string CustomerId { get; set; }
        public bool Delay { get; set; }
    }

    public class QuasalorLicApi_Product
    {
        public string Name { get; set; }
        public string CompanyProductVersionId { get; set; }
    }

    public class QuasalorLicApiResponse_GetProducts : QuasalorLicApiResponse
    {
        public List<QuasalorLicApi_Product> Products { get; set; }
    }

    public class QuasalorLicApi_ProductInstallCommand
    {
        public string Command { get; set; }
        public string CommandParams { get; set; }
    }

    public class QuasalorLicApi_ProductInstallFile
    {
        public string Id { get; set; }
        public string Path { get; set; }
        public string Name { get; set; }
        public bool Replace { get; set; }
    }

    public class QuasalorLicApiResponse_GetProductInstallInstructions : QuasalorLicApiResponse
    {
        public string AppPath { get; set; }
        public string CompanyProductVersionId { get; set; }
        public List<QuasalorLicApi_ProductInstallCommand> Commands { get; set; }
        public List<QuasalorLicApi_ProductInstallFile> Files { get; set; }
    }

    public class QuasalorLicApiResponse_GetProductInstallFile : QuasalorLicApiResponse
    {
        public byte[] File { get; set; }
    }

    /// <summary>
    /// The calls to the licence service. The stand-in refuses each of them.
    /// </summary>
    public static class QuasalorLicWebServiceCaller
    {
        const string refused = "The licence server cannot be reached: this build has a stand-in that refuses every call.";

        static T Refuse<T>() where T : QuasalorLicApiResponse, new()
        {
            return new T { Status = new QuasalorLicApiStatus { IsOk = false, Status = refused } };
        }

        public static QuasalorLicApiResponse_Login Login(string _deviceId, string _user, string _md5Password, string _productName, string _productVersion)
        {
            return Refuse<QuasalorLicApiResponse_Login>();
        }

        public static QuasalorLicApiResponse_CheckDevice CheckDevice(string _deviceId, string _sessionId, string _productName, string _productVersion)
        {
            return Refuse<QuasalorLicApiResponse_CheckDevice>();
        }

        public static QuasalorLicApiResponse_GetProducts GetProducts(string _deviceId, string _sessionId, string _productName, string _productVersion)
        {
            return Refuse<QuasalorLicApiResponse_GetProducts>();
        }

        public static QuasalorLicApiResponse_GetProductInstallInstructions GetProductInstallInstructions(string _deviceId, string _sessionId, string _productName, string _productVersion, string _productVersionId)
        {
            return Refuse<QuasalorLicApiResponse_GetProductInstallInstructions>();
        }

        public static QuasalorLicApiResponse_GetProductInstallFile GetProductInstallFile(string _deviceId, string _sessionId, string _productName, string _productVersion, string _companyProductVersionId, string _fileId)
        {
            return Refuse<QuasalorLicApiResponse_GetProductInstallFile>();
        }
    }

    public static class QuasalorLicUtils
    {
        /// <summary>
        /// An id of this machine: a hash of its name, operating system and processor count, as 32
        /// hex digits, or grouped by dashes when _dashes is true.
        /// </summary>
        public static string DeviceId(bool _dashes)
        {
            string machine = Environment.MachineName + "|" + Environment.OSVersion.VersionString + "|" + Environment.ProcessorCount;
            return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(machine))).ToString(_dashes ? "D" : "N");
        }
    }
}

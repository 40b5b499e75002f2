// Stand-in for the interop interface of the local signing COM service: only the member that
// ServerSignature calls. No service is written; without COM, Type.GetTypeFromCLSID gives null.
namespace XLServerServiceLib
{
    public interface IXLSignDataService
    {
        void GetSignData(string url, string userName, string clientFlag, string message, int messageLen, ref string signFile, ref int signLen);
    }
}

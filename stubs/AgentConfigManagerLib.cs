// Stand-in for the Microsoft Monitoring Agent's COM interop assembly (AgentConfigManagerLib):
// only the member that the program calls. The object behind it comes from CoCreateInstance (stubs/ole32.c off Windows).
using System.Runtime.InteropServices;

namespace AgentConfigManagerLib
{
    [ComImport]
    [Guid("5C3B1E0A-7F4D-4B8E-9A21-3D6E8F0B4C17")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ManagementServiceConfiguration
    {
        string proxyUrl { get; }
    }
}

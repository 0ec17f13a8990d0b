/*
 * Lists the client kinds the code tells apart: Unknown and Dotnet.
 */
namespace Dalnonix.Cms.Preview1.ClientInformation
{
    internal enum ClientType
    {
        Unknown,
        Dotnet,
    }
}

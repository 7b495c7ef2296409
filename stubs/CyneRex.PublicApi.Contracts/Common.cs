// Replaces the ZennoPoster.PublicApi contracts package (CyneRex.PublicApi.Contracts.Common), which can't be had here.
namespace CyneRex.PublicApi.Contracts.Common;

public class MessageResponse
{
    public string Message { get; set; } = string.Empty;
}

// Replaces the ZennoPoster.PublicApi contracts package (CyneRex.PublicApi.Instance.Dtos), which can't be had here.
namespace CyneRex.PublicApi.Instance.Dtos;

public class InstanceMetadataDto
{
    public string BrowserType { get; set; } = string.Empty;
    public int Port { get; set; }
    public string ProfileDirectory { get; set; } = string.Empty;
}

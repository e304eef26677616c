using System.Text.Json.Serialization;

namespace Aplicactie_brutarie.Data
{
    public sealed class EFacturaAuthStatus
    {
        [JsonPropertyName("connected")] public bool Connected { get; set; }
    }

    public sealed class EFacturaAuthInit
    {
    }

    public sealed class EFacturaReceivedInvoice
    {
    }

    public sealed class EFacturaDownloadResult
    {
    }

    public sealed class EFacturaToNirResult
    {
    }
}

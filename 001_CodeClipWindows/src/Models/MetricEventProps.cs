namespace CodeClipWindows.Models;

/// <summary>
/// Optional details of a metric event; MetricsService leaves the unset ones out of the JSON.
/// </summary>
public class MetricEventProps
{
    public string? Network { get; set; }
    public long? LatencyMs { get; set; }
    public string? Reason { get; set; }
    public string? ErrorCode { get; set; }
    public string? CopyMethod { get; set; }
}

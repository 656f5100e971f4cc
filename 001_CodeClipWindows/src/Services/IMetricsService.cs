/*
 * Emit takes an event name and optional properties; Start, FlushAsync and StopAsync manage the
 * service's lifecycle.
 */
using System.Threading.Tasks;
using CodeClipWindows.Models;

namespace CodeClipWindows.Services
{
    /// <summary>
    /// v1.8.1 - 埋点上报服务接口
    /// </summary>
    public interface IMetricsService
    {
        void Emit(string eventName, MetricEventProps? props = null);
        Task FlushAsync();
        void Start();
        Task StopAsync();
    }
}

/*
 * Settings for telemetry sampling: a percentage, types to exclude, and the category and severity
 * rules that ExtendedSamplingTelemetryProcessor uses.
 */
using Microsoft.ApplicationInsights.DataContracts;

namespace Oblatix.ManicTime.Server.AppInsights
{
    public class AppInsightsSamplingSettings
    {
        public double? Percentage { get; set; }
        public string[] ExcludedTypes { get; set; }
        public string[] ExcludedCategories { get; set; }
        public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
    }
}

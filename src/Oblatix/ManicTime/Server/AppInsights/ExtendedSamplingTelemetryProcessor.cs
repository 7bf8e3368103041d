/*
 * Sets the sampling percentage to 100 on selected items, then passes every item, changed or not,
 * to the next processor. An item is selected when it supports sampling and either is a trace at or
 * above the configured minimum severity, or has a CategoryName property that starts with one of
 * the configured prefixes. A null setting turns its rule off.
 */
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace Oblatix.ManicTime.Server.AppInsights
{
    public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
    {
        private readonly ITelemetryProcessor _next;
        private readonly string[] _excludedCategories;
        private readonly SeverityLevel? _excludedMinSeverityLevel;

        public ExtendedSamplingTelemetryProcessor(
            ITelemetryProcessor next,
            string[] excludedCategories,
            SeverityLevel? excludedMinSeverityLevel )
        {
            // Only next is required; both exclusion settings may be null.
            _next = next ?? throw new ArgumentNullException( nameof( next ) );

            _excludedCategories = excludedCategories;
            _excludedMinSeverityLevel = excludedMinSeverityLevel;
        }

        public void Process( Microsoft.ApplicationInsights.Channel.ITelemetry telemetry )
        {
            if ( telemetry is ISupportSampling telemetryWithPercentage &&
                 ( IsExcludedSeverityLevel( telemetry ) || IsExcludedCategory( telemetry ) ) )
                telemetryWithPercentage.SamplingPercentage = 100;

            _next.Process( telemetry );
        }

        private bool IsExcludedSeverityLevel( Microsoft.ApplicationInsights.Channel.ITelemetry telemetry )
        {
            // With Warning as the minimum, Warning, Error and Critical traces match, but
            // Information does not; other telemetry types never match.
            if ( _excludedMinSeverityLevel.HasValue &&
                 telemetry is TraceTelemetry traceTelemetry &&
                 traceTelemetry.SeverityLevel >= _excludedMinSeverityLevel )
                return true;
            return false;
        }
        private bool IsExcludedCategory( Microsoft.ApplicationInsights.Channel.ITelemetry telemetry )
        {
            // An empty category list acts like null, and a missing or blank CategoryName never
            // matches.
            if ( _excludedCategories != null && _excludedCategories.Any() &&
                 telemetry is ISupportProperties telemetryWithProperties &&
                 telemetryWithProperties.Properties.TryGetValue( "CategoryName", out var categoryName ) &&
                 !string.IsNullOrWhiteSpace( categoryName ) )
            {
                // This is a case-insensitive prefix match. For example "Oblatix" matches
                // "oblatix.manictime.server.api".
                return _excludedCategories.Any( c => categoryName.StartsWith( c, StringComparison.OrdinalIgnoreCase ) );
            }
            return false;
        }
    }
}

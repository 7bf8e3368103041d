/*
 * Turns on Application Insights sampling from the bound AppInsightsSamplingSettings when
 * Percentage lies between 0 and 100. When category or severity exclusions are set,
 * ExtendedSamplingTelemetryProcessor is added to the default sink's chain before the sampling
 * processor. The chain is then built and the settings are logged. A missing or out-of-range
 * percentage leaves the telemetry pipeline unchanged.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.ApplicationInsights.Extensibility;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.AppInsights
{
    public static class AppInsightsConfigurationExtensions
    {
        public static IApplicationBuilder ConfigureAppInsights( this IApplicationBuilder app )
        {
            var settings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>().Value;

            // A null Percentage fails this pattern, so no sampling is set up; for example, 150 is
            // also skipped.
            if ( settings.Percentage is >= 0 and <= 100 )
            {
                var telemetryProcessorChainBuilder =
                    app.ApplicationServices.GetService<TelemetryConfiguration>().DefaultTelemetrySink
                        .TelemetryProcessorChainBuilder;

                if ( settings.ExcludedCategories != null || settings.ExcludedMinSeverityLevel.HasValue )
                    telemetryProcessorChainBuilder.Use( next =>
                        new ExtendedSamplingTelemetryProcessor( next,
                            settings.ExcludedCategories,
                            settings.ExcludedMinSeverityLevel ) );

                // Types are joined into one comma-separated string, so ["Event", "Exception"]
                // becomes "Event,Exception".
                var excludedTypes = settings.ExcludedTypes == null ? null : string.Join( ",", settings.ExcludedTypes );

                telemetryProcessorChainBuilder.UseSampling( settings.Percentage.Value, excludedTypes );

                // Processors run in the order of the Use calls above, so the extended processor
                // runs before sampling.
                telemetryProcessorChainBuilder.Build();

                var logger = app.ApplicationServices.GetService<ILoggerFactory>().CreateLogger( typeof(AppInsightsConfigurationExtensions).FullName );

                logger.LogInformation( "Sampling enabled: " + settings.ToJson() );
            }

            return app;
        }
    }
}

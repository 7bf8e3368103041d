/*
 * Pairs current and previous period records, each wrapping a single TeamReportPeriodWorkplace
 * value from the dashboard workplace namespace imported here, for a two-period comparison.
 */
using Oblatix.ManicTime.Server.Reporting.ReportQueries.TeamReport.Dashboard.Workplace;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work.TeamReports;

public record TeamDashboardWorkplacePeriodicalComparison(
    TeamDashboardWorkplacePeriodicalComparisonPeriod CurrentPeriod,
    TeamDashboardWorkplacePeriodicalComparisonPeriod PreviousPeriod
);


public record TeamDashboardWorkplacePeriodicalComparisonPeriod(
    TeamReportPeriodWorkplace Workplace
);

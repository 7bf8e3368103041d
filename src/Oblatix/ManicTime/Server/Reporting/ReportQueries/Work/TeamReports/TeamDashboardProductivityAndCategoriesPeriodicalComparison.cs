/*
 * Pairs a current and a previous period, each holding only an integer productivity percentage, so
 * the two periods can be compared side by side.
 */
namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work.TeamReports;

public record TeamDashboardProductivityAndCategoriesPeriodicalComparison(
    TeamDashboardProductivityAndCategoriesPeriodicalComparisonPeriod CurrentPeriod,
    TeamDashboardProductivityAndCategoriesPeriodicalComparisonPeriod PreviousPeriod
);

public record TeamDashboardProductivityAndCategoriesPeriodicalComparisonPeriod(
    int ProductivityPct
);

/*
 * Immutable record of one period's work summary: day counts, overtime and work time in seconds,
 * expected hours in minutes, a definition flag and a percentage.
 */
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work.TeamReports;

public record TeamDashboardDayWorkSummaryReportPeriodicalComparisonPeriod(
    int NoOfWorkingDays,
    TimeSpanSeconds Overtime,
    int WorkDays,
    TimeSpanSeconds WorkTime,
    TimeSpanMinutes ExpectedWorkHours,
    bool IsExpectedWorkTimeDefined,
    int ActivePct
);

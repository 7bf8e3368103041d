namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.TeamReport.Dashboard.Workplace;

/// <summary>
/// One period's shares of work done at the office and remotely.
/// </summary>
public record TeamReportPeriodWorkplace(int OfficePct, int RemotePct);

/*
 * Immutable report settings: an enabled flag, plus an optional date, an optional count and a
 * label.
 */
using System;

internal record ReportOptions(bool Enabled, DateOnly? Date, int? Count, string Label);

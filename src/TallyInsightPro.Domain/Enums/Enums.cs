namespace TallyInsightPro.Domain.Enums;

/// <summary>Nature of a ledger group, as Tally reports it (PRIMARYGROUP).</summary>
public enum AccountNature { Asset, Liability, Income, Expense }

/// <summary>What an audit row records.</summary>
public enum AuditAction { Login, Create, Update }

public enum SyncType { Full, Incremental }

public enum WidgetType { Metric, Table }

/// <summary>What a dashboard widget computes.</summary>
public enum WidgetKind { TodaysSales, MonthlySales, ProfitAnalysis, GstSummary, TopCustomers, TopProducts }

/*
 * Builds payroll queries for listing pages. It uses raw PostgreSQL when fraud-report levels or a
 * cashback currency must be matched, and LINQ for the remaining filters and for joining
 * per-customer statistics. GetPayrollsWithCustomerStatistics returns DbPayroll rows.
 * FilterByRequest narrows them and JoinCustomerStatistic widens them into
 * PayrollWithCustomerStatistic. GetPayrollsWithCustomerStatisticsOrderedByCurrency instead
 * produces the statistic columns and the currency ordering in one SQL statement. Both SQL builders
 * share the same level preprocessing: listed levels become an IN list tested against the newest
 * report per customer or destination, and a requested "white" level matches payrolls that have no
 * report.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Core.Contracts.Http;
using Core.Extensions;
using Core.Storage.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Model.Enums;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Common;
using PublisherBackend.Storage.Models;
using PublisherBackend.Storage.Views;

namespace PublisherBackend.PayrollManagement
{
    /// <summary>
    /// Holds only extension methods: two build the starting query from the db context, and two
    /// compose on an existing query.
    /// </summary>
    public static class PayrollsQueryableExtensions
    {
        /// <summary>
        /// "white" is absent here, so it never reaches an IN list; HasWhiteFraudReportLevel handles
        /// it separately as "no report exists".
        /// </summary>
        private static readonly string[] AcceptedEffectiveFraudReportLevels
            = ["green", "yellow", "red", "violet"];

        /// <summary>
        /// Lower-cases each entry, drops blank or unrecognised ones and removes duplicates.
        /// Example: ["Red", "red", " ", "white", "blue"] gives {"red"}. Entries are not trimmed, so
        /// " red" is dropped. A null list yields an empty set rather than null, so callers can call
        /// Any() on the result directly.
        /// </summary>
        private static ImmutableHashSet<string> GetPreprocessedFraudLevels(IEnumerable<string>? fraudLevels)
            => fraudLevels
                   ?.Where(l => !string.IsNullOrWhiteSpace(l)
                                && AcceptedEffectiveFraudReportLevels.Contains(l.ToLowerInvariant()))
                   .Select(l => l.ToLowerInvariant())
                   .ToImmutableHashSet()
               ?? [];

        /// <summary>
        /// The nullable result of Any() is compared with true, so a null list gives false instead
        /// of null. "White" and "WHITE" both count.
        /// </summary>
        private static bool HasWhiteFraudReportLevel(IEnumerable<string>? fraudLevels)
            => fraudLevels?.Any(l => l.ToLowerInvariant() == "white") == true;

        /// <summary>
        /// Applies only the fraud-level and cashback-currency parts of the request; the other
        /// filters are left to FilterByRequest. One of three starting queries is chosen: raw SQL
        /// with fraud joins, raw SQL for the currency alone, or the plain Payrolls set.
        /// </summary>
        public static IQueryable<DbPayroll> GetPayrollsWithCustomerStatistics(this PublisherBackendDbContext dbContext, GetPayrollsFilters request)
        {
            // Each list yields two values. For example, ["red", "White"] gives the set {"red"}
            // plus a white flag of true.
            var requestedCustomerFraudLevels = GetPreprocessedFraudLevels(request.FraudLevels);
            var requestedCustomerWhiteFraud = HasWhiteFraudReportLevel(request.FraudLevels);
            var requestedDestinationFraudLevels = GetPreprocessedFraudLevels(request.DestinationFraudLevels);
            var requestedDestinationWhiteFraud = HasWhiteFraudReportLevel(request.DestinationFraudLevels);

            // Kept when neither a fraud level nor a currency is requested.
            var query = dbContext.Payrolls.AsQueryable();

            // A list holding only unknown values such as "blue" yields an empty set and false, so
            // it falls through as if no fraud filter had been asked for.
            if (requestedCustomerFraudLevels.Any()
                || requestedCustomerWhiteFraud
                || requestedDestinationFraudLevels.Any()
                || requestedDestinationWhiteFraud)
            {
                // A fragment stays empty when its side is not requested, so the interpolated SQL
                // below only gets blank space in its slot.
                var customerFrSelectStatement = string.Empty;
                var customerFrJoinStatement = string.Empty;
                var customerFrCheckStatement = string.Empty;
                var destinationFrSelectStatement = string.Empty;
                var destinationFrJoinStatement = string.Empty;
                var destinationFrCheckStatement = string.Empty;
                
                var totalCashbackCheck = string.Empty;
                // Must stay in step with totalCashbackCheck: the {0} placeholder exists only when
                // this array holds the currency.
                object[] sqlParameters = [];
                if (!string.IsNullOrWhiteSpace(request.TotalCashbackCurrency))
                {
                    // Inner join on the same customer and publisher. Payrolls without a
                    // customer_statistic row, or whose total_cashback has no entry for the
                    // currency key read by PostgreSQL's -> operator, drop out of the result.
                    totalCashbackCheck = """
                                    JOIN customer_statistic cs 
                                    ON p.customer_id = cs.customer_id 
                                        AND p.publisher_id = cs.publisher_id
                                        AND cs.total_cashback -> {0} IS NOT NULL
                                    """;
                    // FromSqlRaw binds {0} to this value as a DbParameter, so the currency is not
                    // spliced into the SQL text.
                    sqlParameters = [request.TotalCashbackCurrency];
                }
                
                if (requestedCustomerFraudLevels.Any() || requestedCustomerWhiteFraud)
                {
                    // Adds the matched report level next to p.* under the name customer_id_level,
                    // which the check below tests.
                    customerFrSelectStatement = ", customer_fr.customer_id_level as customer_id_level";
                    // A LEFT JOIN keeps payrolls that have no customer-level report, with the
                    // customer_fr columns null. The white-level IS NULL check below relies on
                    // that. Reports of type 1 are matched on their value against the customer id,
                    // within the same publisher, ignoring soft-deleted rows.
                    // DISTINCT ON keeps only the newest report per customer, so a payroll is listed once.
                    customerFrJoinStatement
                        = $"""
                           LEFT JOIN (SELECT DISTINCT ON (f.value) level as customer_id_level, value AS customer_id, created_at, publisher_id
                                   FROM fraud_reports f
                                          WHERE f.type = 1
                                            AND f.publisher_id = '{request.PublisherId}'
                                            AND f.deleted_at IS NULL
                                          ORDER BY f.value, f.created_at DESC) AS customer_fr
                                   ON customer_fr.customer_id = p.customer_id
                                          AND customer_fr.publisher_id = p.publisher_id
                           """;

                    // The parentheses keep the inner OR together when it is joined by AND to the
                    // destination condition. Because AND binds tighter than OR, {red, yellow} plus
                    // white produces "(customer_fr.customer_id is not null and customer_id_level
                    // IN ('red','yellow') OR customer_fr IS NULL)".
                    customerFrCheckStatement += '(';
                    if (requestedCustomerFraudLevels.Any())
                    {
                        // Quoting the levels inline is limited to the four accepted constants,
                        // since GetPreprocessedFraudLevels has already filtered out everything
                        // else. The order of the IN list follows the set and does not affect
                        // matching.
                        customerFrCheckStatement += $"customer_fr.customer_id is not null and customer_id_level IN ({string.Join(',', requestedCustomerFraudLevels.Select(x => $"'{x}'"))})";
                    }

                    if (requestedCustomerWhiteFraud)
                    {
                        // In PostgreSQL, a table alias used as a row value IS NULL when all its
                        // fields are null. That is the case when the LEFT JOIN found no report for
                        // the customer.
                        customerFrCheckStatement += requestedCustomerFraudLevels.Any() ? " OR customer_fr IS NULL" : " customer_fr IS NULL";
                    }
                    customerFrCheckStatement += ')';
                }

                // Mirrors the customer block, but uses type-2 reports whose value is compared with
                // the payroll's destination.
                if (requestedDestinationFraudLevels.Any() || requestedDestinationWhiteFraud)
                {
                    destinationFrSelectStatement = ", destination_fr.destination_level AS destination_level";
                    // Same shape as the customer join: the newest non-deleted report per value for
                    // this publisher, attached to each payroll by destination and publisher.
                    destinationFrJoinStatement
                        = $"""
                           LEFT JOIN (SELECT DISTINCT ON (f.value) level as destination_level, value AS destination, created_at, publisher_id
                                   FROM fraud_reports f
                                          WHERE f.type = 2
                                            AND f.publisher_id = '{request.PublisherId}'
                                            AND f.deleted_at IS NULL
                                          ORDER BY f.value, f.created_at DESC) AS destination_fr
                                   ON destination_fr.destination = p.destination
                                          AND destination_fr.publisher_id = p.publisher_id
                           """;
                    // Grouped in parentheses for the same reason as the customer condition,
                    // because it may be ANDed with it.
                    destinationFrCheckStatement += '(';
                    if (requestedDestinationFraudLevels.Any())
                    {
                        destinationFrCheckStatement += $"destination_fr.destination is not null and destination_level IN ({string.Join(',', requestedDestinationFraudLevels.Select(x => $"'{x}'"))})";
                    }

                    if (requestedDestinationWhiteFraud)
                    {
                        destinationFrCheckStatement += requestedDestinationFraudLevels.Any() ? "OR destination_fr IS NULL" : " destination_fr IS NULL";
                    }
                    destinationFrCheckStatement += ')';
                }

                // When both sides are requested they are combined with AND. Otherwise one string
                // is empty and concatenation yields the other alone. This branch only runs when at
                // least one side was requested, so the WHERE is never empty.
                var whereStatement = !string.IsNullOrEmpty(customerFrCheckStatement) && !string.IsNullOrEmpty(destinationFrCheckStatement)
                                         ? customerFrCheckStatement + " AND " + destinationFrCheckStatement
                                         : customerFrCheckStatement + destinationFrCheckStatement;

                // Fragments that were not requested leave blank lines. The cashback join, when
                // present, is an inner join, so it narrows the rows before the fraud LEFT JOINs
                // are applied.
                var sql
                    = $"""
                       SELECT p.* {customerFrSelectStatement} {destinationFrSelectStatement}
                       FROM payrolls p
                           {totalCashbackCheck}
                           {customerFrJoinStatement}
                           {destinationFrJoinStatement}
                       WHERE {whereStatement}
                       """;

                // Later LINQ operators, such as FilterByRequest's Where calls, compose over this
                // raw SQL as a subquery. The parameter array is empty whenever the SQL has no {0}.
                query = dbContext.Payrolls.FromSqlRaw(sql, sqlParameters);
            }
            else if (!string.IsNullOrWhiteSpace(request.TotalCashbackCurrency))
            {
                // Only a currency was requested. The inner select exposes the currency's cashback
                // as currency_cashback, and the outer select keeps rows where it exists for the
                // given publisher. Both values are bound as parameters {0} and {1}.
                query
                    = dbContext.Payrolls.FromSqlRaw("""
                                                    select * from (select payrolls.*, cs.total_cashback -> {0} currency_cashback
                                                    from payrolls
                                                    join customer_statistic cs on payrolls.customer_id = cs.customer_id and payrolls.publisher_id = cs.publisher_id) p
                                                    where currency_cashback is not null
                                                     and p.publisher_id = {1}
                                                    """
                                        , request.TotalCashbackCurrency
                                        , request.PublisherId);
            }

            // Called after the branch, so whichever of the three queries was chosen passes through
            // NotDeleted.
            return query.NotDeleted();
        }
        
        /// <summary>
        /// Returns payrolls whose customer statistic has a cashback entry in the currency, with the
        /// statistic columns and optional fraud levels attached and rows sorted by that cashback.
        /// Rows with deleted_at set are excluded inside the SQL itself. The currency is the only
        /// bound parameter.
        /// </summary>
        public static IQueryable<PayrollWithCustomerStatistic> GetPayrollsWithCustomerStatisticsOrderedByCurrency(this PublisherBackendDbContext dbContext, Guid publisherId, string currency, string[] requestedCustomerFraudLevels, string[] requestedDestinationFraudLevels, SortOptionsDirection direction)
        {
            var geCustomerFraudLevels = GetPreprocessedFraudLevels(requestedCustomerFraudLevels);
            var requestedCustomerWhiteFraud = HasWhiteFraudReportLevel(requestedCustomerFraudLevels);

            var requestedDestinationLevels = GetPreprocessedFraudLevels(requestedDestinationFraudLevels);
            var requestedDestinationWhiteFraud = HasWhiteFraudReportLevel(requestedDestinationFraudLevels);

            var customerFrSelectStatement = string.Empty;
            var customerFrJoinStatement = string.Empty;
            var customerFrCheckStatement = string.Empty;
            var destinationFrSelectStatement = string.Empty;
            var destinationFrJoinStatement = string.Empty;
            var destinationFrCheckStatement = string.Empty;

            // Same preprocessing as the first method: listed levels build an IN check, and white
            // adds the no-report case.
            if (geCustomerFraudLevels.Any() || requestedCustomerWhiteFraud)
            {
                customerFrSelectStatement = ", customer_fr.customer_id_level as customer_id_level";
                // Here the report value is aliased customer_id_level, and that alias is compared
                // with payroll.customer_id. The report level keeps its column name "level", which
                // is what the check below tests.
                customerFrJoinStatement
                    = $"""
                       LEFT JOIN (SELECT DISTINCT ON (f.value) level, value AS customer_id_level, created_at, publisher_id
                               FROM fraud_reports f
                                   WHERE f.type = 1
                                       AND f.publisher_id = '{publisherId}'
                                       AND f.deleted_at IS NULL
                                   ORDER BY f.value, f.created_at DESC) AS customer_fr
                               ON customer_fr.customer_id_level = payroll.customer_id 
                                   AND customer_fr.publisher_id = payroll.publisher_id
                       """;

                // Wrapped in parentheses so its OR stays grouped when ANDed with the destination
                // condition.
                customerFrCheckStatement += '(';
                if (geCustomerFraudLevels.Any())
                {
                    // Only accepted lower-case levels can appear in this list, because
                    // GetPreprocessedFraudLevels filtered the input.
                    customerFrCheckStatement += $"customer_fr.level is not null and customer_fr.level IN ({string.Join(',', geCustomerFraudLevels.Select(x => $"'{x}'"))})";
                }

                if (requestedCustomerWhiteFraud)
                {
                    customerFrCheckStatement += geCustomerFraudLevels.Any() ? " OR customer_fr IS NULL" : " customer_fr IS NULL";
                }

                customerFrCheckStatement += ')';
            }

            if (requestedDestinationLevels.Any() || requestedDestinationWhiteFraud)
            {
                destinationFrSelectStatement = ", destination_fr.destination_level AS destination_level";
                // Here the report value is aliased destination_level and matched to
                // payroll.destination. The level column again stays named "level" for the check.
                destinationFrJoinStatement
                    = $"""
                       LEFT JOIN (SELECT DISTINCT ON (f.value) level, value AS destination_level, created_at, publisher_id
                               FROM fraud_reports f
                                   WHERE f.type = 2
                                       AND f.publisher_id = '{publisherId}'
                                       AND f.deleted_at IS NULL
                                   ORDER BY f.value, f.created_at DESC) AS destination_fr
                               ON destination_fr.destination_level = payroll.destination AND destination_fr.publisher_id = payroll.publisher_id
                       """;

                // Parenthesised like the customer condition, with the same OR grouping when white
                // is requested alongside other levels.
                destinationFrCheckStatement += '(';
                if (requestedDestinationLevels.Any())
                {
                    destinationFrCheckStatement += $"destination_fr.level is not null and destination_fr.level IN ({string.Join(',', requestedDestinationLevels.Select(x => $"'{x}'"))})";
                }

                if (requestedDestinationWhiteFraud)
                {
                    destinationFrCheckStatement += requestedDestinationLevels.Any() ? " OR destination_fr IS NULL" : " destination_fr IS NULL";
                }
                destinationFrCheckStatement += ')';
            }

            // Inside the $""" string, single braces mark interpolation. Inserting this constant
            // writes a literal {0} into the SQL, which FromSqlRaw then binds to currency.
            const string currencyParameter = "{0}";
            // The quoted aliases give the result columns the names of the
            // PayrollWithCustomerStatistic properties. Each CASE returns 0 when no statistic row
            // joins, while TotalCashback is passed through as is. The inner select keeps only
            // non-deleted payrolls that have a cashback entry for the currency.
            var sql = $"""
                          SELECT payroll.id "Id"
                          , payroll.currency_cashback
                          {customerFrSelectStatement}
                          {destinationFrSelectStatement}
                          , payroll.created_at AS "CreatedAt"
                          , payroll.updated_at AS "UpdatedAt"
                          , payroll.deleted_at  "DeletedAt"
                          , payroll.checked_at AS "CheckedAt"
                          , payroll.check_status AS "CheckStatus"
                          , payroll.customer_id AS "CustomerId"
                          , payroll.currency "Currency"
                          , payroll.amount "Amount"
                          , payroll.commission "Commission"
                          , payroll.compensation "Compensation"
                          , payroll.destination "Destination"
                          , payroll.executed_at AS "ExecutedAt"
                          , payroll.committed_at AS "CommittedAt"
                          , payroll.commitment_status AS "CommitmentStatus"
                          , payroll.gateway "Gateway"
                          , payroll.last_status_in_gateway AS "LastStatusInGateway"     
                          , payroll.publisher_id AS "PublisherId"
                          , CASE
                              WHEN "customerStatistic".customer_id IS NULL
                              THEN 0 ELSE "customerStatistic".total_receipts_count
                          END AS "TotalReceiptsCount",
                          CASE
                              WHEN "customerStatistic".customer_id IS NULL
                              THEN 0 ELSE "customerStatistic".last_week_average_day_receipts_count
                          END AS "LastWeekAverageDayReceiptsCount", "customerStatistic".total_cashback AS "TotalCashback", 
                          CASE
                              WHEN "customerStatistic".customer_id IS NULL
                              THEN 0 ELSE "customerStatistic".rewardable_positions_of_total_percent
                          END AS "RewardablePositionsOfTotalPercent"
                          FROM (
                              select * 
                              from (select payrolls.*, cs.total_cashback -> {currencyParameter} currency_cashback 
                                            from payrolls
                                              join customer_statistic cs on payrolls.customer_id = cs.customer_id and payrolls.publisher_id = cs.publisher_id) p 
                              where currency_cashback is not null and p.deleted_at is null
                          ) AS payroll
                          LEFT JOIN customer_statistic AS "customerStatistic" ON payroll.customer_id = "customerStatistic".customer_id AND payroll.publisher_id = "customerStatistic".publisher_id 
                          {customerFrJoinStatement}
                          {destinationFrJoinStatement}
                          """;

            // A WHERE is added only when some fraud condition exists. If both exist they are
            // joined by AND; otherwise the single non-empty one is used.
            if (!string.IsNullOrEmpty(customerFrCheckStatement) || !string.IsNullOrEmpty(destinationFrCheckStatement))
            {
                sql += !string.IsNullOrEmpty(customerFrCheckStatement) && !string.IsNullOrEmpty(destinationFrCheckStatement)
                           ? " WHERE " + customerFrCheckStatement + " AND " + destinationFrCheckStatement
                           : " WHERE " + customerFrCheckStatement + destinationFrCheckStatement;
            }
            
            // The ORDER BY has to come after the WHERE, so it is appended last. A direction
            // outside these two cases adds no ordering.
            switch (direction)
            {
                case SortOptionsDirection.Ascending:
                    sql += " order by currency_cashback asc ";
                    break;
                case SortOptionsDirection.Descending:
                    sql += " order by currency_cashback desc ";
                    break;
            }

            // The currency is the only argument and fills the {0} written by currencyParameter.
            // The query runs only when the result is enumerated.
            return dbContext.Set<PayrollWithCustomerStatistic>().FromSqlRaw(sql, currency);
        }

        /// <summary>
        /// Adds one Where for each filter present, so all given filters must hold at once. Null or
        /// blank values skip their filter. The IPayroll constraint lets this run on DbPayroll or
        /// PayrollWithCustomerStatistic queries alike.
        /// </summary>
        public static IQueryable<T> FilterByRequest<T>(this IQueryable<T> query, GetPayrollsFilters request)
            where T : IPayroll
        {
            if (!string.IsNullOrWhiteSpace(request.Destination))
            {
                query = query.Where(x => x.Destination == request.Destination);
            }

            if (!string.IsNullOrWhiteSpace(request.CustomerId))
            {
                query = query.Where(o => o.CustomerId == request.CustomerId);
            }

            if (request.CreatedAtFrom != null)
            {
                // The created-at bounds are converted to UTC before the comparison. Both bounds
                // are inclusive.
                query = query.Where(x => x.CreatedAt >= request.CreatedAtFrom.Value.ToUniversalTime());
            }

            if (request.CreatedAtTo != null)
            {
                query = query.Where(x => x.CreatedAt <= request.CreatedAtTo.Value.ToUniversalTime());
            }

            if (request.UpdatedAtFrom != null)
            {
                // The updated-at bounds are compared as given, without UTC conversion, and are
                // inclusive.
                query = query.Where(x => x.UpdatedAt >= request.UpdatedAtFrom);
            }

            if (request.UpdatedAtTo != null)
            {
                query = query.Where(x => x.UpdatedAt <= request.UpdatedAtTo);
            }

            if (request.Status != null)
            {
                // Each page status maps to a set of column states, and a later stage hides the
                // earlier ones. For example, a payroll that was checked as Approved and then
                // executed counts as Executed, because Approved requires ExecutedAt to be null. A
                // status without a case leaves the query unchanged.
                query = request.Status switch
                {
                    PayrollPageItemStatus.New => query
                        .Where(x => x.CheckedAt == null && x.CheckStatus == null && x.ExecutedAt == null && x.CommittedAt == null),

                    PayrollPageItemStatus.Disapproved => query
                        .Where(x => x.CheckedAt != null && x.CheckStatus == PayrollCheckStatus.Disapproved && x.ExecutedAt == null && x.CommittedAt == null),

                    PayrollPageItemStatus.Approved => query
                        .Where(x => x.CheckedAt != null && x.CheckStatus == PayrollCheckStatus.Approved && x.ExecutedAt == null && x.CommittedAt == null),

                    PayrollPageItemStatus.Executed => query
                        .Where(x => x.ExecutedAt != null && x.CommittedAt == null),

                    PayrollPageItemStatus.Paid => query
                        .Where(x => x.CommittedAt != null && x.CommitmentStatus == PayrollCommitmentStatus.Accepted ),

                    PayrollPageItemStatus.Rejected => query
                        .Where(x => x.CommittedAt != null && x.CommitmentStatus == PayrollCommitmentStatus.Rejected ),

                    _ => query
                };
            }

            // Contains over the request's gateway collection becomes an SQL IN test on the Gateway
            // column.
            if (request.Gateways.NotEmpty())
            {
                query = query.Where(x => request.Gateways.Contains(x.Gateway));
            }

            return query;
        }

        /// <summary>
        /// A left join written with into and DefaultIfEmpty, so payrolls without a statistic row
        /// for the same customer and publisher are kept. The null checks then give 0 for the counts
        /// and percent, and null for TotalCashback. EF Core translates the projection into one SQL
        /// query, so nothing is loaded until the result is enumerated.
        /// </summary>
        public static IQueryable<PayrollWithCustomerStatistic> JoinCustomerStatistic(this IQueryable<DbPayroll> payrolls, PublisherBackendDbContext dbContext)
        {
            //@formatter:off
            return
                from payroll in payrolls
                join statistics in dbContext.CustomerStatistic
                    on new { payroll.CustomerId, payroll.PublisherId }
                    equals new { statistics.CustomerId, statistics.PublisherId }
                    into customerStatisticsJoins
                from defaultCustomerStatisticVal in customerStatisticsJoins.DefaultIfEmpty()
                select new PayrollWithCustomerStatistic
                {
                    // Payroll columns are copied one by one. A new column added to the result type
                    // needs a matching line here, or it stays at its default.
                    Id                              = payroll.Id,
                    PublisherId                     = payroll.PublisherId,
                    CreatedAt                       = payroll.CreatedAt,
                    UpdatedAt                       = payroll.UpdatedAt,
                    CheckedAt                       = payroll.CheckedAt,
                    CheckStatus                     = payroll.CheckStatus,
                    CustomerId                      = payroll.CustomerId,
                    Currency                        = payroll.Currency,
                    Amount                          = payroll.Amount,
                    Commission                      = payroll.Commission,
                    Compensation                    = payroll.Compensation,
                    Destination                     = payroll.Destination,
                    ExecutedAt                      = payroll.ExecutedAt,
                    CommittedAt                     = payroll.CommittedAt,
                    CommitmentStatus                = payroll.CommitmentStatus,

                    TotalReceiptsCount              = defaultCustomerStatisticVal == null ? 0 : defaultCustomerStatisticVal.TotalReceiptsCount,
                    LastWeekAverageDayReceiptsCount = defaultCustomerStatisticVal == null ? 0 : defaultCustomerStatisticVal.LastWeekAverageDayReceiptsCount,
                    TotalCashback                   = defaultCustomerStatisticVal == null ? null : defaultCustomerStatisticVal.TotalCashback,
                    RewardablePositionsOfTotalPercent = defaultCustomerStatisticVal == null ? 0 : defaultCustomerStatisticVal.RewardablePositionsOfTotalPercent,
                    Gateway = payroll.Gateway, 
                    LastStatusInGateway = payroll.LastStatusInGateway,
                };
            //@formatter:on
        }
    }
}

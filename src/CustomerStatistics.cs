/*
 * Carries scan, receipt, rewardable-position and cashback figures together with a publisher id as
 * plain settable properties, with no logic of its own.
 */
using System;
using System.Collections.Generic;

namespace PublisherBackend.PayrollManagement;

public class CustomerStatistics
{
    public long TotalScansCount { get; set; }
    public float LastWeekAverageDayScansCount { get; set; }
    public long TotalReceiptsCount { get; set; }
    public float LastWeekAverageDayReceiptsCount { get; set; }
    public float RewardablePositionsOfTotalPercent { get; set; }
    /// <summary>
    /// Starts as null, so it must be assigned before entries are added.
    /// </summary>
    public Dictionary<string, long> TotalCashback { get; set; }
    public Guid PublisherId { get; set; }
}

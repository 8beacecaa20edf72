/*
 * Codes 0 to 7 telling why an event or fault record was kept. A record may be recent, the longest,
 * the last or the most serious for a day or a year, the first after calibration, or still active.
 */
namespace DradeVik.Melrilin
{
    public enum EventFaultRecordPurpose : byte
    {
        An_active_or_on_going_event_or_fault = 7,
        /// <summary>
        /// This purpose has the value 0, so a default-initialized field reads as this purpose.
        /// </summary>
        One_of_the_10_most_recent_or_last_events_or_faults = 0,
        One_of_the_5_longest_events_over_the_last_365_days = 2,
        One_of_the_5_most_serious_events_over_the_last_365_days = 5,
        The_first_event_or_fault_having_occurred_after_the_last_calibration = 6,
        The_last_event_for_one_of_the_last_10_days_of_occurrence = 3,
        The_longest_event_for_one_of_the_last_10_days_of_occurrence = 1,
        The_most_serious_event_for_one_of_the_last_10_days_of_occurrence = 4
    }
}

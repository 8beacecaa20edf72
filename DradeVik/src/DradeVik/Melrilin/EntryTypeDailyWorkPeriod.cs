/*
 * Codes telling how a work-period begin or end time was obtained. Even values are begin times and
 * odd values are end times, and each begin code plus one gives its matching end code: 0 and 1 for
 * card times, 2 and 3 for manual entry, 4 and 5 for times assumed by the VU.
 */
namespace DradeVik.Melrilin
{
    public enum EntryTypeDailyWorkPeriod : byte
    {
        Begin_related_time_assumed_by_VU = 4,
        Begin_related_time_card_insertion_time_or_time_of_entry = 0,
        Begin_related_time_manually_entered_start_time = 2,
        End_related_time_assumed_by_VU = 5,
        End_related_time_card_withdrawal_time_or_time_of_entry = 1,
        End_related_time_manually_entered_end_of_work_period = 3
    }
}

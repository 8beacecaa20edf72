/*
 * Codes 1 to 3 for specific conditions. 0 has no named member.
 */
namespace DradeVik.Melrilin
{
    public enum SpecificConditionType : byte
    {
        Ferry_or_train_crossing = 3,
        Out_of_scope_Begin = 1,
        Out_of_scope_End = 2
    }
}

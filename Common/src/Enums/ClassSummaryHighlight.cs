/*
 * Choices of which figure a class summary highlights.
 */
namespace Common.Enums
{
    public enum ClassSummaryHighlight
    {
        AverageEffort,
        Meps,
    }
}

/*
 * Declares work that runs in steps within a millisecond budget.
 */
namespace ValheimEngineOptimizer.Modules
{
    public interface ISliceableTask
    {
        bool Step(float remainingBudgetMs);
    }
}

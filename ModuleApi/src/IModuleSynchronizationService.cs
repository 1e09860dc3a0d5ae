using System;
using System.Threading.Tasks;

namespace ModuleApi
{
    /// <summary>
    /// A way for one module to await the success or failure of another module.
    /// </summary>
    public interface IModuleSynchronizationService
    {
        public Task SetCondition(string condition);
        public Task UnsetCondition(string condition);

        /// <summary>
        /// Pairs one behaviour for set and one for unset of the same condition.
        /// </summary>
        public Task RegisterBehavior(string condition, Func<Task> setBehavior, Func<Task> unsetBehavior);

        public bool IsConditionSet(string condition);
    }

    public static class SyncConditions
    {
        /// <summary>
        /// Each value equals its field name, e.g. AgentEnrolled is "AgentEnrolled".
        /// </summary>
        public const string AgentEnrolled = nameof(AgentEnrolled);
        public const string TalnerelEnrolled = nameof(TalnerelEnrolled);
    }
}

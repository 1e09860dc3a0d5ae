/*
 * Keeps a flag per condition string and runs the callbacks registered for it when the flag
 * changes. SetCondition and UnsetCondition change the flag, then run every registered set or unset
 * callback at once and await them all. RegisterBehavior adds a callback pair and, if the condition
 * is already set, runs only the new set callback. Every public method creates an unknown condition
 * on first use, so calls may come in any order: a condition set before any registration keeps
 * IsSet true, and a later registration still fires.
 */
using ModuleApi;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SSLVPNClientFrontend.Modules
{
	internal class ModuleSynchronizationService : IModuleSynchronizationService
	{
		public ModuleSynchronizationService(INamedLoggerProvider loggerProvider)
		{
			_logger = loggerProvider.GetLogger("ModuleSynchronizationService");
			_triggersToBehaviors = [];
		}

		/// <summary>
		/// Setting a condition that is already set runs all its set callbacks again; the method
		/// does not check whether the state changed.
		/// </summary>
		public async Task SetCondition(string condition)
		{
			_logger.LogDebugDump("Setting condition.", "Condition", condition);
			if (!_triggersToBehaviors.TryGetValue(condition, out var value))
			{
				_logger.LogDebugDump("Condition does not exist, creating condition.", "Condition", condition);
				// A new condition has no callbacks, so nothing runs here; only the flag is stored,
				// so that later registrations see it.
				_ = _triggersToBehaviors.TryAdd(condition, new ConditionsBehaviors() { IsSet = true });
			}
			else
			{
				_logger.LogDebugDump("Condition exists, executing registered set behaviors.", "Condition", condition);
				value.IsSet = true;
				// All callbacks start together; if any of them throws, the awaited WhenAll throws
				// the first exception once every callback has finished.
				await Task.WhenAll(value.Behaviors.Select(b => b.SetBehavior()));
			}
		}

		public async Task UnsetCondition(string condition)
		{
			_logger.LogDebugDump("Unsetting condition.", "Condition", condition);
			if (!_triggersToBehaviors.TryGetValue(condition, out var value))
			{
				_logger.LogDebugDump("Condition does not exist, creating condition.", "Condition", condition);
				_ = _triggersToBehaviors.TryAdd(condition, new ConditionsBehaviors() { IsSet = false });
			}
			else
			{
				_logger.LogDebugDump("Condition exists, executing registered unset behaviors.", "Condition", condition);
				value.IsSet = false;
				await Task.WhenAll(value.Behaviors.Select(b => b.UnsetBehavior()));
			}
		}

		public async Task RegisterBehavior(string condition, Func<Task> setBehavior, Func<Task> unsetBehavior)
		{
			_logger.LogDebugDump("Registering behaviors for condition.", "Condition", condition);
			if (!_triggersToBehaviors.TryGetValue(condition, out var value))
			{
				_logger.LogDebugDump("Condition does not exist, creating condition.", "Condition", condition);
				// The first registration on an unknown condition runs nothing, because a new
				// condition starts unset.
				_ = _triggersToBehaviors.TryAdd(condition, new ConditionsBehaviors() { IsSet = false, Behaviors = { new ConditionBehavior(setBehavior, unsetBehavior) } });
			}
			else
			{
				_logger.LogDebugDump("Condition exists.", "Condition", condition);
				value.Behaviors.Add(new ConditionBehavior(setBehavior, unsetBehavior));
				if (value.IsSet)
				{
					_logger.LogDebugDump("Condition is set, executing the new set behavior.", "Condition", condition);
					// Only the new callback runs; the earlier ones already ran when the condition
					// was set.
					await setBehavior();
				}
			}
		}

		/// <summary>
		/// Asking about an unknown condition registers it as unset, so this query changes state and
		/// returns false for any new name.
		/// </summary>
		public bool IsConditionSet(string condition)
		{
			if (!_triggersToBehaviors.TryGetValue(condition, out _))
			{
				_ = _triggersToBehaviors.TryAdd(condition, new ConditionsBehaviors() { IsSet = false });
			}
			return _triggersToBehaviors[condition].IsSet;
		}

		/// <summary>
		/// State for one condition: the current flag and the callback pairs in the order they were
		/// registered.
		/// </summary>
		private class ConditionsBehaviors
		{
			public bool IsSet { get; set; }
			public List<ConditionBehavior> Behaviors { get; } = [];
		}

		private class ConditionBehavior(Func<Task> setBehavior, Func<Task> unsetBehavior)
		{

			public Func<Task> SetBehavior { get; } = setBehavior;
			public Func<Task> UnsetBehavior { get; } = unsetBehavior;
		}

		private readonly ILog _logger;
		/// <summary>
		/// Maps each condition string to its state, using the default ordinal, case-sensitive
		/// string comparison.
		/// </summary>
		private readonly ConcurrentDictionary<string, ConditionsBehaviors> _triggersToBehaviors;
	}
}

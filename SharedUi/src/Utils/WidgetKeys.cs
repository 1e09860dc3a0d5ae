/*
 * Holds string keys that identify widgets for each enrollment state: not enrolled, enrolling,
 * error and done.
 */
namespace SharedUi.Utils;

public static class WidgetKeys
{
    /// <summary>
    /// Each value is its constant's name without the trailing Key.
    /// </summary>
    public const string MeshAgentNotEnrolledWidgetKey = "MeshAgentNotEnrolledWidget";
    public const string MeshAgentEnrollingWidgetKey = "MeshAgentEnrollingWidget";
    public const string MeshAgentEnrollmentErrorWidgetKey = "MeshAgentEnrollmentErrorWidget";
    public const string OversecEnrollingWidgetKey = "OversecEnrollingWidget";
    public const string MeshAgentEnrollmentDoneWidgetKey = "MeshAgentEnrollmentDoneWidget";
}

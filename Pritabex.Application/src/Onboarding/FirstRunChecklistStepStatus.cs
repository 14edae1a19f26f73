/*
 * Status of one first-run checklist step; the zero default is Pending.
 */
namespace Pritabex.Application.Onboarding;

public enum FirstRunChecklistStepStatus
{
    Pending,
    Completed,
    Deferred
}

/*
 * Names the actions that can be taken on an event subscription: subscribe, unsubscribe, skip or
 * resubscribe.
 */
namespace RemoSharpRhino.UI
{
    public enum SubscriptionType
    {
        Subscribe = 0,
        Unsubscribe = 1,
        Skip = 2,
        Resubscribe = 3
    }
}

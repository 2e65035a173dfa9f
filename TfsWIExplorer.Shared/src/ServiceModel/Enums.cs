/*
 * Declares sync outcomes, work item link kinds and the server protocol choice.
 */
namespace TfsWIExplorer.Shared.ServiceModel
{
    /// <summary>
    /// Defines work item sync results.
    /// </summary>
    public enum WorkItemSyncResult
    {
        Success,
        /// <summary>
        /// Returned when the server revision differs from the item's Rev.
        /// </summary>
        Conflict,
        ValidationFailure
    };
}

namespace TfsWIExplorer.Shared.ObjectModel
{
    public enum WorkItemLinkType
    {
        UnknownLink,
        RelatedLink,
        HyperLink,
        ExternalLink
    };

    public enum TfsProtocol
    {
        HTTP,
        HTTPS
    }
}

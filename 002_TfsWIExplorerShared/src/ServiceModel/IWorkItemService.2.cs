using System;
using System.Collections.Generic;
using TfsWIExplorer.Shared.ObjectModel;

namespace TfsWIExplorer.Shared.ServiceModel
{
    /// <summary>
    /// Outcome of SyncWorkItem, letting callers tell a conflicting server version apart from a
    /// failed field validation instead of catching exceptions.
    /// </summary>
    public enum WorkItemSyncResult
    {
        Success,
        VersionConflict,
        ValidationFailure
    }

    /// <summary>
    /// Disposable, so callers should release an instance after its server calls are finished.
    /// </summary>
    public interface IWorkItemService : IDisposable
    {
        /// <summary>
        /// When saveChanges is false, the item is only synced, not saved.
        /// </summary>
        WorkItemSyncResult SyncWorkItem(TfsServer tfsServer, TfsProject tfsProject, WorkItem workItem, bool saveChanges);

        WorkItem[] ExecuteQuery(TfsServer tfsServer, TfsProject tfsProject, Query query,
            Dictionary<string, object>[] fields, Dictionary<string, object> choices);

        TfsProject[] GetProjects(TfsServer tfsServer);

        Dictionary<string, object> GetGlobalParameters(TfsServer tfsServer, TfsProject tfsProject);

        TfsConfiguration LoadTfsConfiguration();
        void SaveTfsConfiguration(TfsConfiguration tfsConfiguration);
        Template GetProjectTemplate(TfsServer tfsServer, TfsProject tfsProject);
        WorkItemField[] GetQueryChoiceParameterFields(TfsServer tfsServer, TfsProject tfsProject, Query query);
    }
}

using System;
using System.Collections.Generic;
using TfsWIExplorer.Shared.ObjectModel;

namespace TfsWIExplorer.Shared.ServiceModel
{
    /// <summary>
    /// Interface for a work item service.
    /// </summary>
    public interface IWorkItemService : IDisposable
    {
        /// <summary>
        /// Gets projects from work item store.
        /// </summary>
        /// <param name="tfsServer">TFS server.</param>
        /// <returns>Project list.</returns>
        TfsProject[] GetProjects(TfsServer tfsServer);

        /// <summary>
        /// Gets global parameters.
        /// </summary>
        /// <param name="tfsServer">TFS server.</param>
        /// <param name="tfsProject">TFS project.</param>
        /// <returns>Global parameters.</returns>
        Dictionary<string, object> GetGlobalParameters(TfsServer tfsServer, TfsProject tfsProject);

        /// <summary>
        /// Syncs a work item.
        /// </summary>
        /// <param name="tfsServer">TFS server.</param>
        /// <param name="tfsProject">TFS project.</param>
        /// <param name="workItem">Work item.</param>
        /// <param name="saveChanges">Whether to save changes.</param>
        /// <returns>Sync result.</returns>
        WorkItemSyncResult SyncWorkItem(TfsServer tfsServer, TfsProject tfsProject, WorkItem workItem, bool saveChanges);

        /// <summary>
        /// Executes a query and returns the results.
        /// </summary>
        /// <param name="tfsServer">TFS server.</param>
        /// <param name="tfsProject">TFS project.</param>
        /// <param name="query">Query.</param>
        /// <param name="fields">Query fields.</param>
        /// <param name="choices">Query choice parameters.</param>
        /// <returns>Work items.</returns>
        WorkItem[] ExecuteQuery(TfsServer tfsServer, TfsProject tfsProject, Query query, Dictionary<string, object>[] fields, Dictionary<string, object> choices);

        /// <summary>
        /// Saves TFS configuration to the local application data directory.
        /// </summary>
        /// <param name="tfsConfiguration">TFS configuration.</param>
        void SaveTfsConfiguration(TfsConfiguration tfsConfiguration);

        /// <summary>
        /// Loads TFS configuration from the local application data directory.
        /// </summary>
        /// <returns>TFS configuration.</returns>
        TfsConfiguration LoadTfsConfiguration();

        /// <summary>
        /// Gets the project template from the project.
        /// </summary>
        /// <param name="tfsServer">TFS server.</param>
        /// <param name="tfsProject">TFS project object.</param>
        /// <returns>Template or null if none exists.</returns>
        Template GetProjectTemplate(TfsServer tfsServer, TfsProject tfsProject);

        /// <summary>
        /// Gets query choice parameter fields for a query and its template.
        /// </summary>
        /// <param name="tfsServer">TFS server.</param>
        /// <param name="tfsProject">TFS project.</param>
        /// <param name="query">Query.</param>
        /// <returns>Discrete fields.</returns>
        WorkItemField[] GetQueryChoiceParameterFields(TfsServer tfsServer, TfsProject tfsProject, Query query);
    }
}

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.Xml.Serialization;
using System.Net;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.TeamFoundation.Client;
using TfsWIExplorer.Shared.ObjectModel;
using TfsProject = TfsWIExplorer.Shared.ObjectModel.TfsProject;
using WorkItem = TfsWIExplorer.Shared.ObjectModel.WorkItem;
using Query = TfsWIExplorer.Shared.ObjectModel.Query;
using WorkItemLinkType = TfsWIExplorer.Shared.ObjectModel.WorkItemLinkType;

namespace TfsWIExplorer.Shared.ServiceModel
{
    /// <summary>
    /// Work item service class.
    /// </summary>
    public class WorkItemService : IWorkItemService
    {
        /// <summary>
        /// TFS configuration file name.
        /// </summary>
        private const string TFS_CONFIG_FILE = "TfsConfiguration.xml";

        /// <summary>
        /// Private dictionary of work item stores per server Uri.
        /// </summary>
        private readonly Dictionary<Uri, WorkItemStore> _perServerWorkItemStores = new Dictionary<Uri, WorkItemStore>();

        /// <summary>
        /// Constructor.
        /// </summary>
        public WorkItemService()
        {
        }

        /// <summary>
        /// Access to the application data path.
        /// </summary>
        private static string ApplicationDataPath
        {
            get
            {
                // Path is built by plain concatenation with a backslash separator under the
                // per-user local application data folder.
                return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\" + Constants.APPLICATION_NAME;
            }
        }

        /// <summary>
        /// Gets an active work item store for the specified server.
        /// </summary>
        /// <param name="tfsServer">TFS server object.</param>
        /// <returns>WorkItemStore object</returns>
        private WorkItemStore GetWorkItemStore(TfsServer tfsServer)
        {
            if (tfsServer == null)
                throw new ArgumentNullException("tfsServer");

            // Stores are cached per server Url and never evicted, so credential changes on a
            // TfsServer with the same Url keep using the first connection. Duplicate servers with
            // one Url share one store.
            if (!_perServerWorkItemStores.ContainsKey(tfsServer.Url))
            {
                // create new TFS server and work item store, cache that
                _perServerWorkItemStores.Add(tfsServer.Url, new WorkItemStore(new TeamFoundationServer(tfsServer.Url.ToString(), (!tfsServer.UseDefaultCredentials ? new NetworkCredential(tfsServer.UserName, tfsServer.Password, tfsServer.DomainName) : CredentialCache.DefaultCredentials))));
            }

            WorkItemStore workItemStore = _perServerWorkItemStores[tfsServer.Url];
            if (workItemStore == null)
                throw new NullReferenceException("workItemStore");

            return workItemStore;
        }

        /// <summary>
        /// Disposes the service.
        /// </summary>
        public void Dispose()
        {
            // Disposes each cached server connection; the dictionary itself is not cleared, so the
            // service should not be used after this.
            foreach (KeyValuePair<Uri, WorkItemStore> perServerWorkItemStore in _perServerWorkItemStores)
                perServerWorkItemStore.Value.TeamFoundationServer.Dispose();
        }

        /// <summary>
        /// Gets projects from work item store.
        /// </summary>
        /// <param name="tfsServer">TFS server.</param>
        /// <returns>Project list.</returns>
        public TfsProject[] GetProjects(TfsServer tfsServer)
        {
            if (tfsServer == null)
                throw new ArgumentNullException("tfsServer");

            var workItemStore = GetWorkItemStore(tfsServer);
            if (workItemStore == null)
                throw new NullReferenceException("workItemStore");

            List<TfsProject> viewModelProjects = new List<TfsProject>();
            foreach (Microsoft.TeamFoundation.WorkItemTracking.Client.Project workItemProject in workItemStore.Projects)
            {
                var viewModelProject = new TfsProject();
                viewModelProject.ServerUrl = tfsServer.Url.ToString();
                viewModelProject.ProjectName = workItemProject.Name;
                viewModelProject._Uri = workItemProject.Uri.ToString();
                viewModelProjects.Add(viewModelProject);
            }

            return viewModelProjects.ToArray();
        }

        /// <summary>
        /// Gets global parameters.
        /// </summary>
        /// <param name="tfsServer">TFS server.</param>
        /// <param name="tfsProject">TFS project.</param>
        /// <returns>Global parameters.</returns>
        public Dictionary<string, object> GetGlobalParameters(TfsServer tfsServer, TfsProject tfsProject)
        {
            if (tfsServer == null)
                throw new ArgumentNullException("tfsServer");
            if (tfsProject == null)
                throw new ArgumentNullException("tfsProject");

            Dictionary<string, object> globalParameters = new Dictionary<string, object>();
            // Keys here are the names a query can reference as ${::name}; the global parameter
            // pattern allows only letters and digits, so these keys must stay that way.
            globalParameters.Add("servername", tfsServer.HostName);
            globalParameters.Add("projectname", tfsProject.ProjectName);

            var workItemStore = GetWorkItemStore(tfsServer);
            if (workItemStore == null)
                throw new NullReferenceException("workItemStore");
            if (workItemStore.TeamFoundationServer == null)
                throw new NullReferenceException("workItemStore.TeamFoundationServer");
            if (workItemStore.TeamFoundationServer.AuthenticatedUserDisplayName == null)
                throw new NullReferenceException("workItemStore.TeamFoundationServer.AuthenticatedUserDisplayName");

            globalParameters.Add("username", workItemStore.TeamFoundationServer.AuthenticatedUserDisplayName);
            return globalParameters;
        }

        /// <summary>
        /// Syncs a work item.
        /// </summary>
        /// <param name="tfsServer">TFS server.</param>
        /// <param name="tfsProject">TFS project.</param>
        /// <param name="workItem">Work item.</param>
        /// <param name="saveChanges">Whether to save changes.</param>
        /// <returns>Sync result.</returns>
        public WorkItemSyncResult SyncWorkItem(TfsServer tfsServer, TfsProject tfsProject, WorkItem workItem, bool saveChanges)
        {
            if (tfsServer == null)
                throw new ArgumentNullException("tfsServer");
            if (tfsProject == null)
                throw new ArgumentNullException("tfsProject");
            if (workItem == null)
                throw new ArgumentNullException("workItem");

            var workItemStore = GetWorkItemStore(tfsServer);
            if (workItemStore == null)
                throw new NullReferenceException("workItemStore");

            // Re-reads the item from the store so its current Rev can be compared with the
            // revision the caller last loaded.
            var tfsWorkItem = workItemStore.GetWorkItem(workItem.ID);
            if (tfsWorkItem == null)
                throw new NullReferenceException("tfsWorkItem");

            // check conflict
            bool conflict = (tfsWorkItem.Rev != workItem.Rev);
            // On a conflict nothing is written and the caller's copy is left untouched, so its
            // edits survive for the caller to resolve.
            if (saveChanges && !conflict)
            {
                // copy edited work item fields back into the TFS work item and save
                if (workItem.WorkItemFields != null)
                {
                    foreach (var field in workItem.WorkItemFields)
                    {
                        // Readonly was set in FillWorkItem from IsComputed or not IsEditable, so
                        // only fields the server lets us edit are copied back.
                        if (!field.Value.Readonly)
                            tfsWorkItem.Fields[field.Key].Value = field.Value.Value;
                    }
                }

                // check validity
                if (!tfsWorkItem.IsValid())
                {
                    // revert changes made and return failure
                    tfsWorkItem.Reset();
                    // Reset discards the copied values so the cached store object does not carry
                    // invalid edits into later calls.
                    return WorkItemSyncResult.ValidationFailure;
                }

                // save changes
                tfsWorkItem.Save();
            }

            // copy values back from TFS work item
            if (!saveChanges || (saveChanges && !conflict))
                FillWorkItem(workItem, tfsWorkItem);

            // With saveChanges false a Rev mismatch is still reported as Conflict, although the
            // local item has already been refreshed.
            return conflict ? WorkItemSyncResult.Conflict : WorkItemSyncResult.Success;
        }

        /// <summary>
        /// Executes a query and returns the results.
        /// </summary>
        /// <param name="tfsServer">TFS server.</param>
        /// <param name="tfsProject">TFS project.</param>
        /// <param name="query">Query.</param>
        /// <param name="fields">Query fields.</param>
        /// <param name="choices">Query choice parameters.</param>
        /// <returns>Work items.</returns>
        public WorkItem[] ExecuteQuery(TfsServer tfsServer, TfsProject tfsProject, Query query, Dictionary<string, object>[] fields, Dictionary<string, object> choices)
        {
            if (tfsServer == null)
                throw new ArgumentNullException("tfsServer");
            if (tfsProject == null)
                throw new ArgumentNullException("tfsProject");
            if (query == null)
                throw new ArgumentNullException("query");
            if (fields == null)
                throw new ArgumentNullException("fields");
            if (choices == null)
                throw new ArgumentNullException("choices");

            var workItemStore = GetWorkItemStore(tfsServer);
            if (workItemStore == null)
                throw new NullReferenceException("workItemStore");

            // create global parameters
            Dictionary<string, object> globalParameters = GetGlobalParameters(tfsServer, tfsProject);

            // extract parameters (with correct order preserved)
            Dictionary<string, object> queryParameters = new Dictionary<string, object>();

            // Three placeholder forms are recognised: ${::name} for global values, ${n::name} for
            // the n-th entry of fields, and ${?::name} for user choices. Each becomes @name with
            // spaces removed, a depth one @name_n so that each depth keeps its own value.
            MatchCollection matches = Regex.Matches(query.Execute, @"\$\{::([a-zA-Z0-9]+)\}");
            if (matches != null)
            {
                // add matched global parameters
                foreach (Match match in matches)
                {
                    if (match.Groups.Count != 2)
                        throw new InvalidOperationException("Regular expression match grouping failure.");

                    string name = match.Groups[1].Value;
                    if (!globalParameters.ContainsKey(name))
                        throw new InvalidOperationException("Parameter name unknown: " + name + ".");

                    object value = globalParameters[name];
                    // Only the first occurrence of a name is kept, so a name used both as a
                    // global and as a choice takes the global value.
                    if (!queryParameters.ContainsKey(name.Replace(" ", "")))
                        queryParameters.Add(name.Replace(" ", ""), value);
                }
            }

            matches = Regex.Matches(query.Execute, @"\$\{([0-9]+)::([a-zA-Z0-9 \._]+)\}");
            if (matches != null)
            {
                // add matched depth parameters
                foreach (Match match in matches)
                {
                    if (match.Groups.Count != 3)
                        throw new InvalidOperationException("Regular expression match grouping failure.");

                    int index = Int32.Parse(match.Groups[1].Value);
                    // Depth index is 1-based and limited to 1..255; for example ${2::State} reads
                    // fields[1]["State"].
                    if ((index <= 0) || (index > 0xff))
                        throw new InvalidOperationException("Field generation index out of range.");

                    string name = match.Groups[2].Value;
                    // Equivalent to index > fields.Length; with three entries, index 4 is
                    // rejected.
                    if ((fields.Length - 1) < (index - 1))
                        throw new InvalidOperationException("Field generation index out of depth range: " + index + ".");
                    Dictionary<string, object> parameters = fields[index - 1];
                    if (!parameters.ContainsKey(name))
                        throw new InvalidOperationException("Parameter name unknown: " + name + ".");

                    object value = parameters[name];
                    if (!queryParameters.ContainsKey(name.Replace(" ", "") + "_" + match.Groups[1].Value))
                        queryParameters.Add(name.Replace(" ", "") + "_" + match.Groups[1].Value, value);
                }
            }

            matches = Regex.Matches(query.Execute, @"\$\{\?::([a-zA-Z0-9 \._]+)\}");
            if (matches != null)
            {
                // add matched choice parameters
                foreach (Match match in matches)
                {
                    if (match.Groups.Count != 2)
                        throw new InvalidOperationException("Regular expression match grouping failure.");

                    string name = match.Groups[1].Value;
                    if (!choices.ContainsKey(name))
                        throw new InvalidOperationException("Parameter name unknown: " + name + ".");
                    
                    object value = choices[name];
                    if (!queryParameters.ContainsKey(name.Replace(" ", "")))
                        queryParameters.Add(name.Replace(" ", ""), value);
                }
            }

            // fix-up TFS named parameters
            string queryExecute = query.Execute;
            // Substitution runs after all values are collected so every @name in the query text
            // has a matching entry in queryParameters. For example "${1::Assigned To}" becomes
            // "@AssignedTo_1".
            queryExecute = Regex.Replace(queryExecute, @"\$\{::([a-zA-Z0-9]+)\}", (m) =>
            {
                return "@" + m.Groups[1].Value.Replace(" ", "");
            });
            queryExecute = Regex.Replace(queryExecute, @"\$\{([0-9]+)::([a-zA-Z0-9 \._]+)\}", (m) =>
            {
                return "@" + m.Groups[2].Value.Replace(" ", "") + "_" + m.Groups[1].Value;
            });
            queryExecute = Regex.Replace(queryExecute, @"\$\{\?::([a-zA-Z0-9 \._]+)\}", (m) =>
            {
                return "@" + m.Groups[1].Value.Replace(" ", "");
            });

            // execute query
            var queryResults = workItemStore.Query(queryExecute, queryParameters);

            // populate view model work items
            var viewModelWorkItems = new List<WorkItem>();
            foreach (Microsoft.TeamFoundation.WorkItemTracking.Client.WorkItem queryResultWorkItem in queryResults)
            {
                var viewModelWorkItem = new WorkItem();
                FillWorkItem(viewModelWorkItem, queryResultWorkItem);
                viewModelWorkItems.Add(viewModelWorkItem);
            }

            return viewModelWorkItems.ToArray();
        }

        /// <summary>
        /// Fills a view model work item object with data from a TFS work item.
        /// </summary>
        /// <remarks>
        /// Caution: copying Microsoft.TeamFoundation.WorkItemTracking.Client.WorkItem objects for GUI-thread viewing (copying anything TFS)
        /// is unsafe as various TFS workers execute behind the scenes on background threads while communicating with the MSSQL TFS database.
        /// </remarks>
        /// <param name="workItem">WorkItem object.</param>
        /// <param name="tfsWorkItem">TFS WorkItem object.</param>
        private void FillWorkItem(WorkItem workItem, Microsoft.TeamFoundation.WorkItemTracking.Client.WorkItem tfsWorkItem)
        {
            if (workItem == null)
                throw new ArgumentNullException("workItem");
            if (tfsWorkItem == null)
                throw new ArgumentNullException("tfsWorkItem");

            workItem.ID = tfsWorkItem.Id;
            workItem.Title = tfsWorkItem.Title;
            workItem.Rev = tfsWorkItem.Rev;
            workItem.WorkItemFields.Clear();
            workItem.WorkItemAttachments.Clear();
            workItem.WorkItemLinks.Clear();
            // Open loads the full item so fields, attachments and links below are populated.
            tfsWorkItem.Open();

            // populate fields
            for (int i = 0; i < tfsWorkItem.Fields.Count; i++)
            {
                var field = new Shared.ObjectModel.WorkItemField();
                field.Name = tfsWorkItem.Fields[i].Name;
                field.Value = tfsWorkItem.Fields[i].Value;
                field.Type = tfsWorkItem.Fields[i].FieldDefinition.SystemType;
                // Computed or non-editable fields are marked read-only; SyncWorkItem skips them
                // when writing back.
                field.Readonly = tfsWorkItem.Fields[i].IsComputed || !tfsWorkItem.Fields[i].IsEditable;

                // fill-in discrete values
                List<string> discreteValues = new List<string>();
                foreach (string value in tfsWorkItem.Fields[i].AllowedValues)
                    discreteValues.Add(value);
                field.Values = discreteValues.ToArray();

                // fill-in description
                field.Description = tfsWorkItem.Fields[i].FieldDefinition.HelpText;

                // Keyed by field name; Add throws if a name repeats, so names are assumed unique
                // per item.
                workItem.WorkItemFields.Add(tfsWorkItem.Fields[i].Name, field);
            }

            // populate attachments
            foreach (Microsoft.TeamFoundation.WorkItemTracking.Client.Attachment attachment in tfsWorkItem.Attachments)
            {
                var item = new Shared.ObjectModel.WorkItemAttachment();
                item.AttachedTime = attachment.AttachedTime;
                item.AttachedTimeUtc = attachment.AttachedTimeUtc;
                item.Comment = attachment.Comment;
                item.CreationTime = attachment.CreationTime;
                item.CreationTimeUtc = attachment.CreationTimeUtc;
                item.Extension = attachment.Extension;
                item.LastWriteTime = attachment.LastWriteTime;
                item.LastWriteTimeUtc = attachment.LastWriteTimeUtc;
                item.Length = attachment.Length;
                item.Name = attachment.Name;
                item.Uri = attachment.Uri;
                workItem.WorkItemAttachments.Add(item);
            }

            // populate links
            foreach (Microsoft.TeamFoundation.WorkItemTracking.Client.Link link in tfsWorkItem.Links)
            {
                var item = new Shared.ObjectModel.WorkItemLink();
                if (link is RelatedLink)
                {
                    item.LinkType = WorkItemLinkType.RelatedLink;
                    item.Comment = (link as RelatedLink).Comment;
                    item.ID = (link as RelatedLink).RelatedWorkItemId;
                }
                else if (link is Microsoft.TeamFoundation.WorkItemTracking.Client.ExternalLink)
                {
                    item.LinkType = WorkItemLinkType.ExternalLink;
                    item.Comment = (link as Microsoft.TeamFoundation.WorkItemTracking.Client.ExternalLink).Comment;
                    // For external and hyperlinks the ID holds a URI or location string rather
                    // than a work item number.
                    item.ID = (link as Microsoft.TeamFoundation.WorkItemTracking.Client.ExternalLink).LinkedArtifactUri;
                }
                else if (link is Microsoft.TeamFoundation.WorkItemTracking.Client.Hyperlink)
                {
                    item.LinkType = WorkItemLinkType.HyperLink;
                    item.Comment = (link as Microsoft.TeamFoundation.WorkItemTracking.Client.Hyperlink).Comment;
                    item.ID = (link as Microsoft.TeamFoundation.WorkItemTracking.Client.Hyperlink).Location;
                }
                else
                {
                    item.LinkType = WorkItemLinkType.UnknownLink;
                    item.Comment = link.Comment;
                    item.ID = null;
                }
                workItem.WorkItemLinks.Add(item);
            }
        }

        /// <summary>
        /// Saves TFS configuration to the local application data directory.
        /// </summary>
        /// <param name="tfsConfiguration">TFS configuration.</param>
        public void SaveTfsConfiguration(TfsConfiguration tfsConfiguration)
        {
            // ensure application data folder exists
            EnsureApplicationDataFolderExists();

            // serialize TFS configuration
            var fileStream = new FileStream(TfsConfigPath, FileMode.Create, FileAccess.Write, FileShare.None);
            // The stream is not in a using block, so an exception during serialization leaves the
            // file handle open until finalization.
            var xmlSerializer = new XmlSerializer(typeof(TfsConfiguration));
            xmlSerializer.Serialize(fileStream, tfsConfiguration);
            fileStream.Dispose();
            fileStream = null;
        }

        /// <summary>
        /// Loads TFS configuration from the local application data directory.
        /// </summary>
        /// <returns>TFS configuration.</returns>
        public TfsConfiguration LoadTfsConfiguration()
        {
            // ensure application data folder exists
            EnsureApplicationDataFolderExists();

            // see if we have a local application data folder version of a TFS configuration
            if (!File.Exists(TfsConfigPath))
                return new TfsConfiguration();

            // deserialize TFS configuration
            TfsConfiguration tfsConfiguration;
            var xmlSerializer = new XmlSerializer(typeof(TfsConfiguration));
            using (var fileStream = new FileStream(TfsConfigPath, FileMode.Open, FileAccess.Read, FileShare.None))
                tfsConfiguration = (TfsConfiguration)xmlSerializer.Deserialize(fileStream);
            return tfsConfiguration;
        }

        /// <summary>
        /// Gets the project template from the project.
        /// </summary>
        /// <param name="tfsServer">TFS server.</param>
        /// <param name="tfsProject">TFS project object.</param>
        /// <returns>Template or null if none exists.</returns>
        public Template GetProjectTemplate(TfsServer tfsServer, TfsProject tfsProject)
        {
            if (tfsServer == null)
                throw new ArgumentNullException("tfsServer");
            if (tfsProject == null)
                throw new ArgumentNullException("tfsProject");

            // A missing template file is not an error; null tells the caller there is no template.
            if (!File.Exists(tfsProject.TemplatePath))
                return null;

            Template workItemTree;
            var xmlSerializer = new XmlSerializer(typeof(Template));
            using (FileStream fileStream = new FileStream(tfsProject.TemplatePath, FileMode.Open, FileAccess.Read, FileShare.None))
                workItemTree = (Template)xmlSerializer.Deserialize(fileStream);
            if (workItemTree == null)
                throw new NullReferenceException("Work item tree deserialized to null.");

            return workItemTree;
        }

        /// <summary>
        /// Gets query choice parameter fields for a query and its template.
        /// </summary>
        /// <param name="tfsServer">TFS server.</param>
        /// <param name="tfsProject">TFS project.</param>
        /// <param name="query">Query.</param>
        /// <returns>Discrete fields.</returns>
        public WorkItemField[] GetQueryChoiceParameterFields(TfsServer tfsServer, TfsProject tfsProject, Query query)
        {
            if (tfsServer == null)
                throw new ArgumentNullException("tfsServer");
            if (tfsProject == null)
                throw new ArgumentNullException("tfsProject");
            if (query == null)
                throw new ArgumentNullException("query");

            var workItemStore = GetWorkItemStore(tfsServer);
            if (workItemStore == null)
                throw new NullReferenceException("workItemStore");

            // extract dynamic parameters from query (with correct order preserved)
            Dictionary<string, WorkItemField> workItemFields = new Dictionary<string, WorkItemField>();
            // The evaluator is used only for its side effect of collecting fields; the text
            // returned by Regex.Replace is discarded.
            MatchEvaluator evaluator = new MatchEvaluator((m) =>
            {
                string name = m.Groups[1].Value;
                if (!workItemFields.ContainsKey(name))
                {
                    // Choice names must be real field definitions in the store, unlike
                    // ExecuteQuery which only looks them up in the choices dictionary.
                    if (!workItemStore.FieldDefinitions.Contains(name))
                        throw new InvalidOperationException("Parameter name unknown: " + name + ".");

                    var fieldDefinition = workItemStore.FieldDefinitions[name];
                    var workItemField = new WorkItemField();
                    workItemField.Name = fieldDefinition.Name;
                    workItemField.Value = null;
                    workItemField.Type = fieldDefinition.SystemType;
                    workItemField.Readonly = fieldDefinition.IsComputed;
                    workItemField.Discrete = false;

                    // fill-in discrete values
                    List<string> discreteValues = new List<string>();
                    foreach (string value in fieldDefinition.AllowedValues)
                        discreteValues.Add(value);
                    workItemField.Values = discreteValues.ToArray();

                    // fill-in description
                    workItemField.Description = fieldDefinition.HelpText;

                    workItemFields.Add(name, workItemField);
                }

                return null;
            });
            Regex.Replace(query.Execute, @"\$\{\?::([a-zA-Z0-9 \._]+)\}", evaluator);

            // Dictionary value order is not guaranteed by contract, though in practice it follows
            // first appearance in the query.
            return new List<WorkItemField>(workItemFields.Values).ToArray();
        }

        /// <summary>
        /// Ensures that the application data folder exists.
        /// </summary>
        private static void EnsureApplicationDataFolderExists()
        {
            if (!Directory.Exists(ApplicationDataPath))
            {
                Directory.CreateDirectory(ApplicationDataPath);
                // Re-checked because a failed create is reported with a clearer message naming the
                // path.
                if (!Directory.Exists(ApplicationDataPath))
                    throw new InvalidOperationException("Failed to create application data folder at " + ApplicationDataPath + ".");
            }
        }

        /// <summary>
        /// Access to the TFS configuration file.
        /// </summary>
        private static string TfsConfigPath
        {
            get
            {
                return ApplicationDataPath + @"\" + TFS_CONFIG_FILE;
            }
        }
    }
}

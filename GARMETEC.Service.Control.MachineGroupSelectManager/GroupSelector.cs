/*
 * Carries out one machine-triggered job download across a set of grouped nodes and reports the
 * outcome to the triggering node. Perform starts from the JobCompiler's split of nodes into those
 * with and without a job, gathers the job's user-input prompts plus the dynamic job-data prompts,
 * and either asks the trigger to resolve them or goes straight on with no input. The flow then
 * continues through OnResolveCompleted, then SelectJob (an optional user logon and permission
 * check), then PerformSelectJob (one SelectJob command per node, combined and submitted together),
 * and finally OnJobCommandsCompleted, which builds the per-node results. Messages go out as events
 * through Publish, and the trigger receives a GroupSelectionResult command when it supports one.
 */
using System;
using System.Collections;
using GARMETEC.Service.Api.Exceptions;
using GARMETEC.Service.Api.Data;
using GARMETEC.Service.Api.Devices;
using GARMETEC.Service.Api.Devices.Commands;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Control;
using GARMETEC.NGC.Interfaces.Utilities;
using GARMETEC.Service.Core.Interfaces;
using GARMETEC.Service.Core.Utilities;

namespace GARMETEC.Service.Control.MachineGroupSelectManager
{
	public class GroupSelector
    {
        #region Public Interface

        /// <summary>
        /// A null jobDataInfos is replaced by an empty array so that Perform can append it
        /// unconditionally.
        /// </summary>
        public GroupSelector(string jobid, INode trigger, INode[] groupedNodes, string username, IGroup[] groups, GARMETEC.Service.Api.Data.InputInfo[] jobDataInfos, MachineGroupSelectManagerContext context)
        {
            _jobs = new JobCompiler(jobid, groupedNodes);
            _trigger = trigger;
            _groupedNodes = groupedNodes;
            _username = username;
            _groups = groups;
           _jobDataInfos = jobDataInfos == null ? new GARMETEC.Service.Api.Data.InputInfo[0] : jobDataInfos;
            _context = context;
        }

        /// <summary>
        /// Performs a single machine initiated job download.
        /// </summary>
        public void Perform()
        {
            // Each node lacking a job gets its own error message, and processing still continues
            // for the remaining nodes.
            foreach (INode node in _jobs.NodesWithoutJobs)
            {
                Publish(CmdMsgType.Error, "NoJobForDevice", _jobs.JobID, node.Name);
            }
            if (_jobs.NodesWithJobs.Length == 0)
            {
                // When no node can take a job, the trigger is told that every grouped node failed.
                InformTriggerOfFailure();
                return;
            }

            ArrayList inputInfos = new ArrayList();
            try
            {
                // A failure while compiling the job's prompts aborts the whole download and
                // reports every node as failed to the trigger.
                inputInfos.AddRange(_jobs.GetUserInput());
            }
            catch (Exception)
            {
                InformTriggerOfFailure();
                Publish(CmdMsgType.Error, "UnableToReadUserInput", _jobs.JobID);
                return;
            }

            // The dynamic prompts from the prompts file are appended after the job's own prompts,
            // so both are resolved in one request.
            inputInfos.AddRange(_jobDataInfos);

            IVerb inputVerb = _trigger.Verbs.Get("RequestUserInput");
            if (inputVerb != null)
            {
                ICommand userInput = inputVerb.CreateCommand();
                IRequestUserInputCommand args = userInput.Args as IRequestUserInputCommand;
                if (args == null) return;

                args.UserInfo = inputInfos.ToArray(typeof(GARMETEC.Service.Api.Data.InputInfo)) as GARMETEC.Service.Api.Data.InputInfo[];
                // Selection continues in OnResolveCompleted, which the trigger's command calls
                // back once it has resolved the prompts.
                args.Resolved = OnResolveCompleted;
                userInput.Submit();
            }
            else
            {
                // A trigger without RequestUserInput skips prompting; with empty input and no
                // additional properties, GetJobData finds nothing and returns null job data.
                SelectJob(new GARMETEC.Service.Api.Data.InputInfo[0], null);
            }
        }


        #endregion

        #region User Input

        private void OnResolveCompleted(GARMETEC.Service.Api.CmdStatus status, GARMETEC.Service.Api.Data.InputInfo[] resolvedUserInput, IDictionary additionalProperties)
        {
            // A non-OK resolution only publishes an error: no job is selected and no result is
            // sent to the trigger.
            if (status.Status != CmdResponse.OK)
            {
                Publish(CmdMsgType.Error, "UnableToGetUserInput", _trigger.Name);
                return;
            }
            SelectJob(resolvedUserInput, additionalProperties);
        }

        #endregion

        #region Login & Select Job

        private void SelectJob(GARMETEC.Service.Api.Data.InputInfo[] userInput, IDictionary additionalProperties)
        {
            if (_jobs.NodesWithJobs.Length == 0) return;

            LogOnUser.ILogonSession userSession = null;
            try
            {
                try
                {
                    // Logon is optional: with no username, the jobs are selected without any
                    // session or access check.
                    if (_username != null && _username.Length > 0)
                    {
                        ICoreLogOn logOn = _context.GetService(typeof(ICoreLogOn)) as ICoreLogOn;
                        userSession = LogOnUser.CreateSession(logOn, _username);
                        if (userSession == null)
                        {
                            Publish(CmdMsgType.Error, "String_UnableToSelect_InvalidUsername", _jobs.JobID, _username);
                            return;
                        }
                        // Only an access level of exactly WRITE on NodeActions passes; any other
                        // level is refused.
                        if (userSession.Token.GetAccessLevel("NodeActions") != AccessLevel.WRITE)
                        {
                            Publish(CmdMsgType.Error, "String_UnableToSelect_InsufficientSecurity", _jobs.JobID, _username);
                            return;
                        }
                    }
                }
                catch (Exception)
                {
                    // Any exception thrown while creating the session or checking its access is
                    // reported as an invalid username.
                    Publish(CmdMsgType.Error, "String_UnableToSelect_InvalidUsername", _jobs.JobID, _username);
                    return;
                }

                PerformSelectJob(userInput, additionalProperties);
            }
            finally
            {
                // The session is disposed here on every path, including the early returns above.
                if (userSession != null)
                {
                    userSession.Dispose();
                    userSession = null;
                }
            }
        }

        private void PerformSelectJob(GARMETEC.Service.Api.Data.InputInfo[] userInput, IDictionary additionalProperties)
        {
            // All per-node commands go into one CombinedCommand so that OnJobCommandsCompleted
            // receives their completions together.
            CombinedCommand combinedCommand = new CombinedCommand(_context.GetService(typeof(IEventManager)) as IEventManager);
            foreach (INode node in _jobs.NodesWithJobs)
            {
                IVerb jobVerb = node.Verbs.Get("SelectJob");
                ICommand cmd = jobVerb == null ? null : jobVerb.CreateCommand();
                IDownloadJobCommand args = cmd == null ? null : cmd.Args as IDownloadJobCommand;
                if (cmd == null || args == null)
                {
                    // A node whose driver lacks SelectJob or IDownloadJobCommand is left out of
                    // the combined command and is later reported as failed.
                    Publish(CmdMsgType.Error, "DeviceDriverDoesNotSupportInterface", node.URI);
                }
                else
                {
                    // Job data is rebuilt for each node from the same input, writing the same keys
                    // into the same dictionary each time.
                    IDictionary jobData = GetJobData(userInput, additionalProperties);
                    args.Job = _jobs.CreateJob(node, userInput, jobData);
                    // Tagging the command with its node is how OnJobCommandsCompleted maps
                    // completions back to nodes.
                    cmd.Tag = node;
                    combinedCommand.Add(cmd);
                }
            }
            combinedCommand.Completed += OnJobCommandsCompleted;
            combinedCommand.Submit();
        }

        private static IDictionary GetJobData(GARMETEC.Service.Api.Data.InputInfo[] infos, IDictionary additionalProperties)
        {
            // When additional properties were supplied, prompt values are written into that
            // dictionary itself, overwriting any keys of the same name.
            IDictionary props = additionalProperties == null ? new System.Collections.Specialized.HybridDictionary() : additionalProperties;
            foreach (GARMETEC.Service.Api.Data.InputInfo info in infos)
            {
                JobDataInputInfo jobData = new JobDataInputInfo(info);
                string propertyName = jobData.ProgrammaticPropertyName;
                if (propertyName != null)
                {
                    // If two prompts share a programmatic name, the later one in the input wins.
                    props[propertyName] = CoerceType(jobData.CurrentValue, jobData.ProgrammaticPropertyTypeName);
                }
            }
            // An empty result is returned as null rather than as an empty dictionary.
            return props.Count == 0 ? null : props;
        }

        /// <summary>
        /// With no type name, the raw string is kept. Example: source "42" with "System.Int32"
        /// yields the int 42, while with "System.String" it stays "42"; "abc" with "System.Int32"
        /// makes the converter throw and falls back to "abc".
        /// </summary>
        private static object CoerceType(string source, string requestedTypeName)
        {
            if (requestedTypeName == null || requestedTypeName.Length == 0) return source;
            try
            {
                // Type.GetType returns null for a name it cannot resolve; GetConverter then throws
                // on the null type, and the catch returns the string unchanged.
                Type requestedType = System.Type.GetType(requestedTypeName);
                if (requestedType == typeof(String)) return source;

                System.ComponentModel.TypeConverter conv = System.ComponentModel.TypeDescriptor.GetConverter(requestedType);
                return conv.ConvertFromInvariantString(source);
            }
            catch
            {
                return source;
            }
        }

        private void OnJobCommandsCompleted(CommandCompletedEvent[] events)
        {
            ArrayList succeeded = new ArrayList();
            foreach (CommandCompletedEvent evt in events)
            {
                // Null events and non-OK statuses are skipped; the Tag of each successful command
                // is the node set in PerformSelectJob.
                if (evt != null && evt.Status.Status == CmdResponse.OK)
                {
                    succeeded.Add(evt.Command.Tag);
                }
            }
            // Results follow the order of _groupedNodes, and nodes that never got a command, such
            // as those without jobs, count as failed.
            NodeAndResult[] result = new NodeAndResult[_groupedNodes.Length];
            for (int i = 0; i < result.Length; ++i)
            {
                INode node = _groupedNodes[i];
                CmdStatus stat = succeeded.Contains(node) ? CmdStatus.OK() : CmdStatus.Failed();
                result[i] = new NodeAndResult(_groupedNodes[i], stat);
            }
            ReportJobSelectErrors(succeeded, result);
            SendMessageToTrigger(result);
        }

        #endregion

        #region Completion Events

        private void ReportJobSelectErrors(ArrayList succeededNodes, NodeAndResult[] results)
        {
            string groupNames = GetGroupNames();
            // Success is reported only when every grouped node succeeded; otherwise the error
            // message names all grouped nodes, e.g. "A, B, C".
            if (succeededNodes.Count == _groupedNodes.Length)
            {
                Publish(CmdMsgType.Information, "GroupSelectionSuccessDesc", _jobs.JobID, groupNames);
            }
            else
            {
                string nodeNames = "";
                for (int i = 0; i < results.Length; i++)
                {
                    nodeNames += results[i].Node.Name;
                    if (i != results.Length - 1) nodeNames += ", ";
                }
                Publish(CmdMsgType.Error, "GroupSelectionFailedDesc", _jobs.JobID, nodeNames, groupNames);
            }
        }

        private string GetGroupNames()
        {
            System.Text.StringBuilder names = new System.Text.StringBuilder();
            for (int i = 0; i < _groups.Length; i++)
            {
                IGroup g = _groups[i];
                // Example: groups named Cut and Sew give "'Cut', 'Sew'".
                names.AppendFormat("'{0}'", g.Name);
                if (i != _groups.Length - 1) names.Append(", ");
            }
            return names.ToString();
        }

        private void SendMessageToTrigger(NodeAndResult[] results)
        {
            IVerb selectedVerb = _trigger.Verbs.Get("GroupSelectionResult");
            // A trigger without GroupSelectionResult, or whose command has a different argument
            // type, receives nothing.
            if (selectedVerb == null) return;
            ICommand selectedCommand = selectedVerb.CreateCommand();
            IGroupSelectionResultCommand args = selectedCommand.Args as IGroupSelectionResultCommand;
            if (args == null) return;
            args.SelectionStatus = results;
            selectedCommand.Submit();
        }

        private void InformTriggerOfFailure()
        {
            NodeAndResult[] results = new NodeAndResult[_groupedNodes.Length];
            for (int i = 0; i < results.Length; i++)
            {
                results[i] = new NodeAndResult(_groupedNodes[i], CmdStatus.Failed());
            }

            SendMessageToTrigger(results);
        }
        #endregion

        #region Util

        private  void Publish(CmdMsgType type, string reasonKey, params object[] args)
        {
            // Each message is a resource key plus format arguments, resolved through the resource
            // manager and published with this manager as the event source.
            ErrorOrWarningEvent evt = new ErrorOrWarningEvent(RemotableResourceManager.Instance, new CmdMsg(type, RemotableResourceManager.Instance, reasonKey, args), "MachineGroupSelectManager", _context.MachineGroupSelectManager);
            _context.Events.Publish(evt, Guid.Empty);
        }

        #endregion

        #region Fields
        private string _username;
        private INode _trigger;
        private INode[] _groupedNodes;
        private JobCompiler _jobs;
        private IGroup[] _groups;
        private GARMETEC.Service.Api.Data.InputInfo[] _jobDataInfos;
        private MachineGroupSelectManagerContext _context;
        #endregion
    }
}

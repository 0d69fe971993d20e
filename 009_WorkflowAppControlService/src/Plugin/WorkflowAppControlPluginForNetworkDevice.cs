/*
 * Plugin for commands arriving from devices over the network command server; it forwards list and
 * button workflow requests to the client as their Server command kinds.
 */
using Command = WorkflowCommand.Common.Definition.CommandKind;

namespace WorkflowAppControlService.Plugin
{
    public class WorkflowAppControlPluginForNetworkDevice : WorkflowAppControlPlugin
    {
        protected override Command WorkflowListCommandKind => WorkflowCommand.Common.Definition.CommandKind.ListWorkflowsServer;

        protected override Command ExecuteButtonWorkflowCommandKind => WorkflowCommand.Common.Definition.CommandKind.ExecuteButtonWorkflowServer;
    }
}

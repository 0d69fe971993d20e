// Stand-in for the workflow (push-scan) app. "WorkflowApp WORKFLOWS.json" (or, once it has been
// given a file, plain "WorkflowApp", as the agent launches it) writes its PushScan.plist where the
// workflow agent looks for it, registers as running, posts FinishLaunching with its bundle id and
// serves the workflow pipe: list and detail come from the workflows file (a JSON array of
// GetWorkflowDetailResponse), and each executed workflow is printed.
// "WorkflowApp notify NAME [OBJECT]" posts one notification (OBJECT defaults to the bundle id).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AppControl;
using AppControl.Interface;
using AppControl.InterService;
using AppControl.Mac;
using Foundation;
using WorkflowCommand.Common;
using WorkflowCommand.Message;
using Command = WorkflowCommand.Common.Definition.CommandKind;

namespace WorkflowApp
{
    internal class ConsoleLogger : ILogger
    {
        public void OutputLog(string log, string callerName = "")
        {
        }
    }

    internal class WorkflowPlugin : ServicePlugin
    {
        private readonly List<GetWorkflowDetailResponse> workflows;

        internal WorkflowPlugin(List<GetWorkflowDetailResponse> workflows)
        {
            this.workflows = workflows;
        }

        public override CommandResponse ProcessCommandResponse(CommandRequest request)
        {
            var json = CommonCommand.ConvertByteArrayToString(request.Content, (CodePage)request.CharSet);
            object reply;
            switch ((Command)request.CommandKind)
            {
                case Command.ListWorkflowsDevice:
                case Command.ListWorkflowsServer:
                    var list = CommonCommand.DeserializeFromJson<ListWorkflowsRequest>(json);
                    var page = workflows.Skip(list.StartIndex).Take(list.Count).ToList();
                    reply = new ListWorkflowsResponse
                    {
                        Workflows = page.Select((w) => new WorkflowInfo { ID = w.ID, Name = w.Name, Description = w.Description, Date = w.Date, User = w.User }).ToList(),
                        NextPage = list.StartIndex + page.Count < workflows.Count
                    };
                    return Reply(request, CommonCommand.SerializeToJson((ListWorkflowsResponse)reply));
                case Command.GetWorkflowDetail:
                    var detail = workflows.FirstOrDefault((w) => w.ID == CommonCommand.DeserializeFromJson<GetWorkflowDetailRequest>(json).ID);
                    return detail == null ? NotFound(request) : Reply(request, CommonCommand.SerializeToJson(detail));
                case Command.ExecuteWorkflow:
                    var id = CommonCommand.DeserializeFromJson<ExecuteWorkflowRequest>(json).ID;
                    if (!workflows.Any((w) => w.ID == id))
                    {
                        return NotFound(request);
                    }
                    Console.WriteLine("executed workflow " + id);
                    return Reply(request, CommonCommand.SerializeToJson(new ExecuteWorkflowResponse()));
                case Command.ExecuteButtonWorkflowDevice:
                case Command.ExecuteButtonWorkflowServer:
                    var button = CommonCommand.DeserializeFromJson<ExecuteButtonWorkflowRequest>(json);
                    Console.WriteLine($"executed button {button.ButtonNumber} workflow of {button.ModelName} {button.SerialNumber}");
                    return Reply(request, CommonCommand.SerializeToJson(new ExecuteButtonWorkflowResponse()));
                default:
                    return NotFound(request);
            }
        }

        private static CommandResponse Reply(CommandRequest request, string json, byte status = 0)
        {
            return new CommandResponse { Category = request.Category, CommandKind = request.CommandKind, Status = status, Content = CommonCommand.ConvertStringToByteArray(json, CodePage.UTF8) };
        }

        private static CommandResponse NotFound(CommandRequest request)
        {
            // ErrorNotFoundItem
            return Reply(request, CommonCommand.SerializeToJson(new ErrorMessage { Message = "No such workflow or command." }), 129);
        }
    }

    internal static class Program
    {
        private static void Post(string name, string obj)
        {
            NSDistributedNotificationCenter.DefaultCenter.PostNotificationName(name, obj, null, true);
        }

        private static int Main(string[] args)
        {
            var bundleId = NSBundle.MainBundle.BundleIdentifier;
            if (args.Length >= 2 && args[0] == "notify")
            {
                Post(args[1], args.Length > 2 ? args[2] : bundleId);
                return 0;
            }

            NSError error;
            var library = NSFileManager.DefaultManager.GetUrl(NSSearchPathDirectory.LibraryDirectory, NSSearchPathDomain.User, null, false, out error).Path;
            var plistPath = Path.Combine(library, "Containers", bundleId, "Data/Library/Application Support", bundleId, "PushScan.plist");
            var workflowsPath = args.Length > 0 ? Path.GetFullPath(args[0]) : NSDictionary.FromFile(plistPath)?["kWorkflowsPath"]?.ToString();
            if (workflowsPath == null)
            {
                Console.WriteLine("usage: WorkflowApp WORKFLOWS.json | WorkflowApp notify NAME [OBJECT]");
                return 2;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(plistPath));
            var plist = new NSMutableDictionary();
            plist["kAppPath"] = new NSString(Path.Combine(AppContext.BaseDirectory, "WorkflowApp.dll"));
            plist["kSupportDeviceDBPath"] = new NSString(Path.Combine(Path.GetDirectoryName(plistPath), "SupportDevice.db"));
            plist["kPushScanInfo"] = new NSMutableDictionary();
            plist["kWorkflowsPath"] = new NSString(workflowsPath);
            plist.WriteToFile(plistPath, true);

            AppKit.NSApplication.Init();
            DIContainer.RegisterInstance<ILogger>(new ConsoleLogger());
            SetUp.DoSetUp();
            MacTcpPortDefinition.AddPipeNameWithTcpPort(Definition.WorkflowPipeName, Definition.WorkflowPipeTcpPortForMac);
            var server = new AppControlNamedPipeServer(Definition.WorkflowPipeName);
            server.RegisterServicePlugin(Definition.WorkflowServicePluginNumber, new WorkflowPlugin(CommonCommand.DeserializeFromJson<List<GetWorkflowDetailResponse>>(File.ReadAllText(workflowsPath))));
            server.StartServer();
            Post("FinishLaunching", bundleId);
            Console.WriteLine($"{bundleId} serves {Definition.WorkflowPipeName} with the workflows of {workflowsPath}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}

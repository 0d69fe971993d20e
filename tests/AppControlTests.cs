/*
 * Sends one request through the app-control pipe server and client, then checks the reply, the
 * error for an unregistered category, the failure when no server listens, and the raw big-endian
 * frame of the network server. DetailPlugin provides the replies: RequestDetail registers it under
 * Category on the test pipe, sends command kind 3 from a client that may name another category,
 * and stops the server afterwards.
 */
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using AppControl;
using AppControl.InterService;
using AppControl.InterService.Interface;
using AppControl.Mac.InterService.Impl;
using AppControl.Mac.Pipe;
using AppControl.Service;
using WorkflowCommand.Message;
using Xunit;

namespace Tests
{
    public class AppControlTests
    {
        /// <summary>
        /// A client built with Category + 1, that is 8, reaches no registered plugin.
        /// </summary>
        private const byte Category = 7;

        /// <summary>
        /// Answers GetWorkflowDetail with the requested id in the name.
        /// </summary>
        internal class DetailPlugin : ServicePlugin
        {
            /// <summary>
            /// Decodes the request JSON with the charset the request carries and replies with the
            /// same category and command kind, status 0 and a UTF-8 JSON body; ID wf-1 gives the
            /// name detail of wf-1.
            /// </summary>
            public override CommandResponse ProcessCommandResponse(CommandRequest request)
            {
                var detail = CommonCommand.DeserializeFromJson<GetWorkflowDetailRequest>(CommonCommand.ConvertByteArrayToString(request.Content, (CodePage)request.CharSet));
                var reply = new GetWorkflowDetailResponse { ID = detail.ID, Name = "detail of " + detail.ID };
                return new CommandResponse { Category = request.Category, CommandKind = request.CommandKind, Status = 0, Content = CommonCommand.ConvertStringToByteArray(CommonCommand.SerializeToJson(reply), CodePage.UTF8) };
            }
        }

        /// <summary>
        /// The server is stopped in finally, so a call that throws still leaves no server on the
        /// test pipe.
        /// </summary>
        private static CommandResult<GetWorkflowDetailResponse> RequestDetail(byte category)
        {
            var server = new AppControlNamedPipeServer(TestSetUp.TestPipeName);
            server.RegisterServicePlugin(Category, new DetailPlugin());
            server.StartServer();
            try
            {
                var client = new AppControlNamedPipeClient(category, TestSetUp.TestPipeName, ".", 5000);
                return client.ProcessCommandRequest<GetWorkflowDetailRequest, GetWorkflowDetailResponse>(3, new GetWorkflowDetailRequest { ID = "wf-1" });
            }
            finally
            {
                server.StopServer();
            }
        }

        [Fact]
        public void PipeOverLoopbackTcpCarriesRequestAndReply()
        {
            TestSetUp.DoSetUp();
            var result = RequestDetail(Category);
            Assert.Equal(CommandStatus.Success, result.Status);
            Assert.Equal("detail of wf-1", result.Result.Name);

            // The stopped pipe name can be served again; the new adaptor's wait, cancelled after
            // 200 ms, must win the WhenAny race against 5000 ms and leave nothing connected.
            using (var adaptor = new NamedPipeServerStreamAdaptor2(TestSetUp.TestPipeName))
            {
                var wait = adaptor.WaitForConnection(new CancellationTokenSource(200).Token);
                Assert.Same(wait, Task.WhenAny(wait, Task.Delay(5000)).Result);
                Assert.False(adaptor.IsConnected);
            }
        }

        [Fact]
        public void CategoryWithoutPluginGetsErrorReply()
        {
            TestSetUp.DoSetUp();
            // Nothing is registered under 8, so the reply is ServiceNotFound naming that category,
            // with no typed result.
            var result = RequestDetail(Category + 1);
            Assert.Equal(CommandStatus.ServiceNotFound, result.Status);
            Assert.Contains("No service for category 8", result.ErrorMessage);
            Assert.Null(result.Result);
        }

        [Fact]
        public void PipeOverNotificationsCarriesRequestAndReply()
        {
            TestSetUp.DoSetUp();
            // Registered after DoSetUp, so RequestDetail below runs with these stream factories.
            DIContainer.Register<INamedPipeServerStreamFactory, NamedPipeServerStreamFactory>();
            DIContainer.Register<INamedPipeClientStreamFactory, NamedPipeClientStreamFactory>();
            var result = RequestDetail(Category);
            Assert.Equal(CommandStatus.Success, result.Status);
            Assert.Equal("detail of wf-1", result.Result.Name);

            using (var server = new ServerPipe("SlicePipe"))
            using (var client = new ClientPipe("SlicePipe"))
            {
                // With no client, a 200 ms token must end the wait as cancelled; the 5000 ms delay
                // keeps a hang from blocking the test.
                var cancelled = server.WaitForConnectionAsync(new CancellationTokenSource(200).Token);
                Assert.Same(cancelled, Task.WhenAny(cancelled, Task.Delay(5000)).Result);
                Assert.True(cancelled.IsCanceled);

                var connected = server.WaitForConnectionAsync(CancellationToken.None);
                client.Connect(5000);
                Assert.True(connected.Wait(5000));
                // Offset 1, count 2 sends only bytes 2 and 3, so the server reads 2 bytes into its
                // 4-byte buffer.
                client.Write(new byte[] { 1, 2, 3, 4 }, 1, 2);
                var buffer = new byte[4];
                Assert.Equal(2, server.Read(buffer, 0, 4));
                Assert.Equal(new byte[] { 2, 3 }, buffer[..2]);
            }
        }

        [Fact]
        public void ClientWithoutServerGetsFailureResult()
        {
            TestSetUp.DoSetUp();
            // Nothing serves the test pipe, so the untyped overload returns CommandFailure with a
            // message rather than throwing.
            var client = new AppControlNamedPipeClient(Category, TestSetUp.TestPipeName, ".", 500);
            var result = client.ProcessCommandRequest<GetWorkflowDetailRequest>(3, new GetWorkflowDetailRequest { ID = "wf-1" });
            Assert.Equal(CommandStatus.CommandFailure, result.Status);
            Assert.NotNull(result.ErrorMessage);
        }

        [Fact]
        public void NetworkServerAnswersBigEndianFrame()
        {
            TestSetUp.DoSetUp();
            var server = new NetworkCommandServiceServer(54991);
            server.RegisterServicePlugin(Category, new DetailPlugin());
            server.StartServer();
            try
            {
                using (var client = new TcpClient("127.0.0.1", 54991))
                {
                    var stream = client.GetStream();
                    var content = CommonCommand.ConvertStringToByteArray("{\"id\":\"n-2\"}", CodePage.UTF8);
                    // Request frame: category, command kind 3, two further header bytes, then a
                    // four-byte big-endian length. The body here is 12 bytes, so the length bytes
                    // are 0, 0, 0, 12 and the single low byte is enough.
                    stream.Write(new byte[] { Category, 3, 0xfd, 0xe9, 0, 0, 0, (byte)content.Length });
                    stream.Write(content);
                    var header = new byte[7];
                    stream.ReadExactly(header);
                    Assert.Equal(new byte[] { Category, 3, 0 }, header[..3]);
                    // Rebuilds the big-endian body length; a header ending 0, 0, 1, 2 would give
                    // 258 bytes.
                    var reply = new byte[(header[3] << 24) | (header[4] << 16) | (header[5] << 8) | header[6]];
                    stream.ReadExactly(reply);
                    Assert.Contains("\"name\":\"detail of n-2\"", CommonCommand.ConvertByteArrayToString(reply, CodePage.UTF8));
                }
            }
            finally
            {
                server.StopServer();
            }
        }
    }
}

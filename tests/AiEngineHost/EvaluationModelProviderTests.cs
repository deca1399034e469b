/*
 * Runs the evaluation-model driver against a local HTTP listener that plays the service, one
 * request at a time. Serve answers the next request with a fixed body and returns the path and
 * body it received. The test can therefore check both what the driver sent and how it read the
 * reply. One exchange lists the models and the other sends a streamed chat request.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CommonAIClients;
using DravidorAICodingEngine.Interfaces;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.AiEngineHost
{
    public class EvaluationModelProviderTests
    {
        /// <summary>Plays the evaluation-model service on this machine: answers one request with the given text and keeps its body.</summary>
        static Task<string> Serve(HttpListener listener, string reply) => Task.Run(() =>
        {
            // GetContext blocks until a request arrives, which is why Serve runs on a task that is
            // started before the driver's call.
            var context = listener.GetContext();
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            var data = Encoding.UTF8.GetBytes(reply);
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
            // The path and the body are joined with one space, so a request without a body, such
            // as listmodels, ends in that space.
            return context.Request.Url.AbsolutePath + " " + body;
        });

        [Fact]
        public void TheServiceListsItsModelsAndItsStreamedRequestGoesOutWithNoKey()
        {
            // Binding to port 0 lets the system choose a free port, which is then released so that
            // the HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            try
            {
                var provider = new EvaluationModelProvider();
                Assert.True(provider.DriverFlags.HasFlag(ChatCompletionServiceDriverFlags.SupportsListingModels));
                // The endpoint's /ai/ path is the prefix that request names are appended to, as
                // the listmodels and completechat asserts show.
                var driver = provider.CreateDriver(null, new ChatCompletionServiceParameters { Endpoint = $"http://127.0.0.1:{port}/ai/", Model = "small" });

                var served = Serve(listener, "{\"data\":[{\"id\":\"small\",\"name\":\"Small model\",\"created\":5},{\"id\":\"large\",\"name\":\"Large model\",\"created\":7}]}");
                var models = driver.ListModels();
                Assert.Equal("/ai/listmodels ", served.Result);
                Assert.Equal(new[] { "small:Small model:5", "large:Large model:7" }, models.Select(m => $"{m.ID}:{m.Name}:{m.Created}"));

                // Each data: line carries one JSON chunk, and [END] closes the stream. The role
                // comes from the first chunk and the content is joined ("Hel" + "lo" = "Hello").
                // The token counts come from the usage in the last chunk: completion 2 and prompt
                // 3.
                served = Serve(listener,
                    "data: {\"choices\":[{\"delta\":{\"role\":\"assistant\",\"content\":\"Hel\"}}]}\n" +
                    "data: {\"choices\":[{\"delta\":{\"content\":\"lo\"}}],\"usage\":{\"completion_tokens\":2,\"prompt_tokens\":3}}\n" +
                    "data: [END]\n");
                var reply = driver.SendChat(new ChatMessage("user", "Hi"));
                var sent = served.Result;
                Assert.StartsWith("/ai/completechat ", sent);
                // The JSON body starts after the first space, which follows the path.
                var request = JObject.Parse(sent.Substring(sent.IndexOf(' ') + 1));
                // KeyID is present but null, so no key goes out, while SeatID carries this
                // machine's instance id encoded by ByteStrings.
                Assert.Equal(JTokenType.Null, request["KeyID"].Type);
                Assert.Equal(ByteStrings.FromBytes(new DevToolEnvironment().GetInstanceID()), (string)request["SeatID"]);
                Assert.Equal("small", (string)request["model"]);
                Assert.True((bool)request["stream"]);
                Assert.Equal("Hi", (string)request["messages"][0]["content"]);
                Assert.Equal("assistant:Hello:2:3", $"{reply.Message.Role}:{reply.Message.Content}:{reply.ReplyTokens}:{reply.PromptTokens}");
            }
            finally
            {
                listener.Close();
            }
        }
    }
}

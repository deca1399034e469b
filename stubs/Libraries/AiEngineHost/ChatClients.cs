// Stand-in for the AI chat-client library (CommonAIClients) and the coding engine's chat-service interfaces
// (DravidorAICodingEngine.Interfaces): a small JSON-over-HTTP client driven by a service profile's selectors.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using DravidorAICodingEngine.Interfaces;
using Newtonsoft.Json.Linq;

namespace DravidorAICodingEngine.Interfaces
{
    public delegate void LogHandler(string line);

    [Flags]
    public enum ChatCompletionServiceDriverFlags
    {
        None = 0,
        SupportsListingModels = 1,
    }

    /// <summary>What the user chose for a service: where it is, which model, and how replies come back.</summary>
    public partial struct ChatCompletionServiceParameters
    {
        /// <summary>The service's address; null means the profile's default endpoint.</summary>
        public string Endpoint;
        public string Model;
        public bool UseStreamingMode;
    }

    public partial interface IChatCompletionServiceInfo
    {
        string DisplayName { get; }
        string ProviderId { get; }
        string AuthHeaderName { get; }
        string AuthPrefix { get; }
        ChatCompletionServiceDriverFlags DriverFlags { get; }
    }

    public partial interface IChatCompletionServiceDriver
    {
        CommonAIClients.ChatCompletionClientDriverBackend CreateDriver(LogHandler logger, ChatCompletionServiceParameters parameters);
    }
}

namespace CommonAIClients
{
    public partial class AIServiceClientSummary
    {
        public string DefaultEndpoint;
    }

    public partial class ModelListParameters
    {
        public string Path, ModelListSelector, ModelIDSelector, UserFriendlyNameSelector, ModelTimestampSelector;
    }

    public partial class PromptParameters
    {
        public string Path, ModelSelector, MessagesSelector, MessageRoleSelector, MessageContentSelector;

        /// <summary>Fields set in the request when streaming, as "path=value" pairs separated by ';'.</summary>
        public string StreamingModeOn;
    }

    public partial class ReplySelectors
    {
        public string Message, MessageRole, MessageContent, ReplyTokens, PromptTokens;
    }

    public partial class ReplyParameters
    {
        public ReplySelectors Selectors, StreamingModeSelectors;
        public string StreamingModeLinePrefix, StreamingModeEOF;
    }

    public partial class AIServiceClientProfile
    {
        public AIServiceClientSummary Summary;
        public ModelListParameters ModelList;
        public PromptParameters PromptParameters;
        public ReplyParameters ReplyParameters;
        /// <summary>The name of the profile this one builds on (a sibling file).</summary>
        public string Inherit;

        /// <summary>Takes from the base profile every part this profile leaves out.</summary>
        public void ImportBaseProfile(AIServiceClientProfile baseProfile)
        {
            Summary = Summary ?? baseProfile.Summary;
            ModelList = ModelList ?? baseProfile.ModelList;
            PromptParameters = PromptParameters ?? baseProfile.PromptParameters;
            ReplyParameters = ReplyParameters ?? baseProfile.ReplyParameters;
        }
    }

    public partial class ChatModelInfo
    {
        public string ID, Name;
        public long Created;
    }

    public partial class ChatMessage
    {
        public string Role, Content;

        public ChatMessage(string role, string content)
        {
            Role = role;
            Content = content;
        }
    }

    public partial class ChatReply
    {
        public ChatMessage Message;
        public int ReplyTokens, PromptTokens;
    }

    /// <summary>The fields of a request body; a dotted name reaches into nested objects.</summary>
    public static partial class RequestFields
    {
        public partial class Node
        {
            public readonly JObject Object;

            public Node(JObject obj)
            {
                Object = obj;
            }

            public void Add(string name, string value) => Set(name, value == null ? JValue.CreateNull() : new JValue(value));

            public void Set(string name, JToken value)
            {
                var parts = name.Split('.');
                var obj = Object;
                foreach (var part in parts.Take(parts.Length - 1))
                    obj = (obj[part] as JObject) ?? (JObject)(obj[part] = new JObject());
                obj[parts.Last()] = value;
            }
        }
    }

    public static partial class ByteStrings
    {
        public static string FromBytes(byte[] data) => data == null ? null : string.Concat(data.Select(b => b.ToString("x2")));
    }

    /// <summary>The machine's development-tool installation; its instance ID names the seat.</summary>
    public partial class DevToolEnvironment
    {
        public byte[] GetInstanceID()
        {
            using (var sha = System.Security.Cryptography.SHA1.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "\\" + Environment.UserName)).Take(16).ToArray();
        }
    }

    /// <summary>Talks to one chat service as its profile describes: lists models and sends chat requests.</summary>
    public partial class ChatCompletionClientDriverBackend
    {
        protected readonly LogHandler Logger;
        public readonly AIServiceClientProfile Profile;
        public ChatCompletionServiceParameters Parameters;

        public ChatCompletionClientDriverBackend(LogHandler logger, ChatCompletionServiceParameters parameters, AIServiceClientProfile profile)
        {
            Logger = logger;
            Parameters = parameters;
            Profile = profile;
        }

        protected virtual void ConfigureRequest(RequestFields.Node request, ref ChatCompletionServiceParameters parameters)
        {
        }

        Uri MakeUri(string path) => new Uri(new Uri(Parameters.Endpoint ?? Profile.Summary.DefaultEndpoint), path);

        string Exchange(string path, string body)
        {
            var request = WebRequest.CreateHttp(MakeUri(path));
            Logger?.Invoke((body == null ? "GET " : "POST ") + request.RequestUri);
            if (body != null)
            {
                request.Method = "POST";
                request.ContentType = "application/json";
                var data = Encoding.UTF8.GetBytes(body);
                using (var stream = request.GetRequestStream())
                    stream.Write(data, 0, data.Length);
            }
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        public ChatModelInfo[] ListModels()
        {
            var list = Profile.ModelList;
            var root = JToken.Parse(Exchange(list.Path, null));
            return root.SelectToken(list.ModelListSelector).Select(m => new ChatModelInfo
            {
                ID = (string)m.SelectToken(list.ModelIDSelector),
                Name = (string)m.SelectToken(list.UserFriendlyNameSelector ?? list.ModelIDSelector),
                Created = list.ModelTimestampSelector == null ? 0 : (long?)m.SelectToken(list.ModelTimestampSelector) ?? 0,
            }).ToArray();
        }

        public ChatReply SendChat(params ChatMessage[] messages)
        {
            var prompt = Profile.PromptParameters;
            var parameters = Parameters;
            var node = new RequestFields.Node(new JObject());
            ConfigureRequest(node, ref parameters);
            node.Add(prompt.ModelSelector, parameters.Model);
            node.Set(prompt.MessagesSelector, new JArray(messages.Select(m => new JObject { [prompt.MessageRoleSelector] = m.Role, [prompt.MessageContentSelector] = m.Content })));
            if (parameters.UseStreamingMode)
                foreach (var assignment in (prompt.StreamingModeOn ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = assignment.IndexOf('=');
                    node.Set(assignment.Substring(0, eq), JToken.Parse(assignment.Substring(eq + 1)));
                }

            string body = Exchange(prompt.Path, node.Object.ToString(Newtonsoft.Json.Formatting.None));
            var replies = Profile.ReplyParameters;
            var reply = new ChatReply { Message = new ChatMessage(null, "") };
            if (!parameters.UseStreamingMode)
            {
                ReadChunk(JToken.Parse(body), replies.Selectors, reply);
                return reply;
            }
            foreach (var line in body.Split('\n').Select(l => l.TrimEnd('\r')))
            {
                if (!line.StartsWith(replies.StreamingModeLinePrefix ?? ""))
                    continue;
                var data = line.Substring((replies.StreamingModeLinePrefix ?? "").Length);
                if (data == replies.StreamingModeEOF)
                    break;
                ReadChunk(JToken.Parse(data), replies.StreamingModeSelectors ?? replies.Selectors, reply);
            }
            return reply;
        }

        void ReadChunk(JToken chunk, ReplySelectors selectors, ChatReply reply)
        {
            var all = Profile.ReplyParameters.Selectors;
            var message = chunk.SelectToken(selectors.Message ?? all.Message);
            if (message != null)
            {
                reply.Message.Role = (string)message.SelectToken(selectors.MessageRole ?? all.MessageRole) ?? reply.Message.Role;
                reply.Message.Content += (string)message.SelectToken(selectors.MessageContent ?? all.MessageContent);
            }
            reply.ReplyTokens = (int?)chunk.SelectToken(all.ReplyTokens) ?? reply.ReplyTokens;
            reply.PromptTokens = (int?)chunk.SelectToken(all.PromptTokens) ?? reply.PromptTokens;
        }
    }
}

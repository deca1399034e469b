/*
 * Supplies a chat-completion driver that talks to a fixed JSON endpoint described by one static
 * client profile covering model listing, prompt fields, reply selectors and a line-prefixed
 * streaming format that ends at a marker string. CreateDriver builds a new nested driver on each
 * call. That driver reads a machine instance ID and a stored registration key once, in its
 * constructor, then adds both to every request and forces streaming on.
 */
using CommonAIClients;
using Microsoft.Win32;
using DravidorAICodingEngine.Interfaces;
using System;

public class EvaluationModelProvider : IChatCompletionServiceDriver, IChatCompletionServiceInfo
{
	public string DisplayName => "(Evaluation models)";
	public string ProviderId => "com.dravidor.model-evaluation";
	public string AuthHeaderName => null;
	public string AuthPrefix => null;
	/// <summary>
	/// Only model listing is declared, and no auth header name or prefix is given; the request
	/// fields added by the driver carry the key and seat IDs instead.
	/// </summary>
	public ChatCompletionServiceDriverFlags DriverFlags => ChatCompletionServiceDriverFlags.SupportsListingModels;

	/// <summary>
	/// Shared by every driver instance through the base constructor, so editing it changes all
	/// drivers.
	/// </summary>
	static AIServiceClientProfile _ClientProfile = new AIServiceClientProfile
	{
		Summary = new AIServiceClientSummary
		{
			DefaultEndpoint = "https://ai.example/ai/",
		},

		ModelList = new ModelListParameters
		{
			Path = "listmodels",

			ModelListSelector = "data",
			ModelIDSelector = "id",
			UserFriendlyNameSelector = "name",
			ModelTimestampSelector = "created",
		},

		PromptParameters = new PromptParameters
		{
			Path = "completechat",
			ModelSelector = "model",
			MessagesSelector = "messages",
			MessageRoleSelector = "role",
			MessageContentSelector = "content",

			StreamingModeOn = "stream=true;stream_options.include_usage=true",
		},

		ReplyParameters = new ReplyParameters
		{
			Selectors = new ReplySelectors
			{
				Message = "choices[0].message",
				MessageRole = "role",
				MessageContent = "content",
				ReplyTokens = "usage.completion_tokens",
				PromptTokens = "usage.prompt_tokens",
			},

			StreamingModeSelectors = new ReplySelectors
			{
				Message = "choices[0].delta"
			},


			StreamingModeLinePrefix = "data: ",
			StreamingModeEOF = "[END]"
		}
	};

	public ChatCompletionClientDriverBackend CreateDriver(LogHandler logger, ChatCompletionServiceParameters parameters) => new EvaluationDriver(logger, parameters);

	class EvaluationDriver : ChatCompletionClientDriverBackend
	{
		string _SeatID, _KeyID;

		public EvaluationDriver(LogHandler logger, ChatCompletionServiceParameters parameters) : base(logger, parameters, _ClientProfile)
		{
			_SeatID = ByteStrings.FromBytes(new DevToolEnvironment().GetInstanceID());

			using (var lk = PopupServices.OpenRegistrationKey(true))
				if (lk?.GetValue("RegistrationKey") is byte[] keydata && keydata.Length == 12)
				{
					Array.Resize(ref keydata, 8);
					_KeyID = ByteStrings.FromBytes(keydata);
				}
		}

		protected override void ConfigureRequest(RequestFields.Node au, ref ChatCompletionServiceParameters parameters)
		{
			// Set on the caller's parameters by ref, so streaming is on whatever the caller
			// requested.
			parameters.UseStreamingMode = true;

			au.Add("KeyID", _KeyID);
			au.Add("SeatID", _SeatID);
		}
	}

}

/*
 * Sends a prompt to an agent application as a streamed request and turns the reply into string
 * UnityEvents, keeping the agent session between questions. StartTransData first checks the token
 * budget on a parent WormholeSrc. It then runs a timed test mode when url, apiKey or model is
 * missing; otherwise it starts GetStreamingData, which polls the cumulative response about every
 * half second. HandleStreamingResponse splits that text into id-numbered events and reads them in
 * id order. It appends output text to result and resultPart and records the session id, token
 * usage, model id and request id. ResetEvent reports usage and unlocks the entrance.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DG.Tweening;
using UnityEngine.Video;
using SimpleJSON;
using Object = UnityEngine.Object;

namespace Wormhole{
	/// <summary>
	/// 通义千问模型的AI数据虫洞转换器
	/// 传入数据：大模型请求的字符串（相当于从网页form表单提交的逐级参数）
	/// 传出数据：大模型请求的应答字符串（相当于网页form表单提交后的Http应答的返回值）
	/// driven事件：工作中的实时事件 + 工作完全结束的事件
	/// </summary>
	public class WmhQStringToAStringStreamByAliAgent : WormHoleBase , ISetAIAuth
	{
		#region Field

		/// <summary>
		/// Found in OnLoadConfig on this GameObject or a parent. When it is absent, the token
		/// checks, failure callbacks and usage records are skipped.
		/// </summary>
		private WormholeSrc wormholeSrc;
		
		[Header("数据虫洞请求参数,从阿里云获取,url、apikey、model为必填项")]
		[SerializeField]private string url = "";
		[SerializeField]private string apiKey = "";
		[SerializeField]private string model = "";
		
		[SerializeField]private string x_DashScope_SSE = "enable";
		
		/// <summary>
		/// Usage figures from the latest event that carries them. They are reset for each request
		/// and reported by ResetEvent.
		/// </summary>
		private int currentInputTokens;
		private int currentOutputTokens;
		private string currentModelId = "";
		private string currentRequestId = "";
		
		/// <summary>
		/// focusPartID is the event id expected next. focusPartNum counts the split chunks already
		/// consumed, so each poll skips them.
		/// </summary>
		int focusPartID = 1;	//focusPartNum已经发送进数据虫洞的部分不再重发,所以需要一个标记focusPartID
		private int focusPartNum;

		/// <summary>
		/// result is the whole answer so far. resultPart is text not yet sent to
		/// drivingEventAllwaysByStreamStringPart, and it is cleared when sent.
		/// </summary>
		protected string result = "";
		protected string resultPart = "";
		
		[Header("drivingEventAllways事件驱动的秒计间隔，为0则是每帧都驱动")]
		public float intervalOfDrivingEventAllways;
		private float preDrivingTime;

		/// <summary>
		/// session_id is taken from each response's output and sent with the next prompt, so
		/// consecutive questions share one agent session. memory_id is sent only when non-empty.
		/// </summary>
		string session_id;
		string memory_id;
		
		[Header("【方法参数必须是String】虫洞转换传输的数据自始至终都驱动的事件，流式字符串累加后的结果驱动")]
		public UnityEvent drivingEventAllways;
		
		[Header("【方法参数必须是String】虫洞转换传输的数据的流式分包增量字符串驱动的事件")]
		public UnityEvent drivingEventAllwaysByStreamStringPart;
		
		[Header("【方法参数必须是String】虫洞转换输出的最后一个数据驱动的事件")]
		public UnityEvent drivingEventByLastDatum;
		
		/// <summary>
		/// Test mode state: StartTransData sets it when credentials are incomplete, and Update
		/// plays the placeholder for testTimeDuration seconds.
		/// </summary>
		private bool isTestMode;
		private float testTimeDuration = 2;
		private float startTestTime;

		private Coroutine mainCoroutine;
		#endregion

		#region Override

		protected override void OnLoadConfig()
		{
			base.OnLoadConfig();
			wormholeSrc = transform.GetComponentInParent<WormholeSrc>();

			// Inspector values take priority; the Resources text asset is read only when a
			// credential is empty.
			if (!string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(apiKey) && !string.IsNullOrEmpty(model))
			{
				Debug.Log("url、apiKey、model均不为空，说明是自定义的AI，不用加载配置文件");
				return;
			}
			
			TextAsset textAsset = Resources.Load<TextAsset>("WmhQuestionToAnswerStreamByAliAgentCfg");
			// Reaching this point means at least one credential is empty. Without an asset it
			// stays empty, so StartTransData will run test mode.
			if (textAsset == null || textAsset.text == "")
			{
				return;
			}
			SetAuthInfo(textAsset.text);
			Debug.Log("WmhQuestionToAnswerStreamByAli配置文件加载完毕.");
		}

		/// <summary>
		/// Overwrites only the keys present in the JSON; keys that are absent keep their current
		/// values.
		/// </summary>
		public void SetAuthInfo(string authJsonString)
		{
			JSONNode json = JSON.Parse(authJsonString);
			if (json.HasKey("url"))
			{
				url = json["url"].Value;
			}

			if (json.HasKey("apiKey"))
			{
				apiKey = json["apiKey"].Value;
			}

			if (json.HasKey("model"))
			{
				model = json["model"].Value;
			}
		}
		
		public string GetAIWormholeType()
		{
			return "WmhQStringToAStringStreamByAliAgent";
		}

		public void StartTransData(string content)
		{
			Debug.Log("通义千问提交问题");
			// Calls are refused while the entrance is locked. ResetEvent calls Reset at the end of
			// each stream.
			if (lockIn)
			{
				Debug.Log("数据虫洞入口处于锁定状态，执行完当前操作可以用Reset方法对其放开");
				return;
			}

			if (string.IsNullOrEmpty(content))
			{
				Debug.Log("转换传送的数据不能为空");
				return;
			}

			//检查当前AI虫洞是否有足够的token
			if (wormholeSrc != null && wormholeSrc.IsVerified(GetAIWormholeType()))
			{
				// The token budget is enforced only when WormholeSrc has verified this converter
				// type. A missing or unverified source skips the check.
				if (!wormholeSrc.IsRemainTokenEnough(GetAIWormholeType()))
				{
					wormholeSrc.InvokeAIRequestFailedCallback("当前数据虫洞没有足够的token，无法进行请求");
					return;
				}
			}

			//一个或多个为空，则以测试模式运行
			if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(model))
			{
				// Test mode clears the driven flags so that Update fires the last-datum event
				// once. No request is sent and the entrance is not locked.
				Debug.Log("URL、apiKey、AI模型名称（model)中的一个或多个没有提供，以测试模式方式运行该虫洞");
				isTestMode = true;
				startTestTime = Time.time;
				haveDataIn = true;
				haveResultData = true;
				drivenByFirstDatum = false;
				drivenByLastDatum = false;
				return;
			}

			//正式模式
			//记录当前token数据
			currentInputTokens = 0;
			// Usage values are reset so that a request that ends before any usage arrives reports
			// zeros.
			currentOutputTokens = 0;
			currentModelId = "";
			currentRequestId = "";
			
			result = "";
			resultPart = "";
			OnStartTransData();
			// Reuses the stored session_id and memory_id; KeyInAliAgent leaves them unset when
			// they are empty.
			var postData = new KeyInAliAgent(content, session_id, memory_id,true,false); //这里的true表示流式接收
			var jsonData = JsonUtility.ToJson(postData);
			if (mainCoroutine != null)
			{
				StopCoroutine(mainCoroutine);
			}
			// A fresh response starts at chunk 0 and event id 1.
			focusPartNum = 0;
			focusPartID = 1;
			mainCoroutine = StartCoroutine(GetStreamingData(url, jsonData, apiKey));
			LockIn();
		}

		/// <summary>
		/// Polls rather than streams. Each pass reads all of downloadHandler.text received so far
		/// and reparses it from focusPartNum. The loop exits on a manual stop, on completion, on
		/// error, or on finish_reason "stop". Every exit path reaches Abort, Dispose and
		/// ResetEvent, so usage is recorded even after a failure.
		/// </summary>
		IEnumerator GetStreamingData(string url, string jsonContent, string apiKey)
		{
			//格式化url，防止反斜杠变成正斜扛
			Uri uri = new Uri(url);
			Debug.Log("AI智能体地址 Uri:" + uri.ToString());
			Debug.Log("提问JSON体:" + jsonContent);

			using (UnityWebRequest request = new UnityWebRequest(uri, "POST"))
			{
				byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonContent);
				request.uploadHandler = new UploadHandlerRaw(bodyRaw);
				request.downloadHandler = new DownloadHandlerBuffer();
				request.SetRequestHeader("Authorization", "Bearer " + apiKey);
				request.SetRequestHeader("Content-Type", "application/json");
				request.SetRequestHeader("X-DashScope-SSE", "enable"); // 启用SSE流式输出
				request.SendWebRequest();
				transferring = true;
				while (true)
				{
					if (transferring == false)
					{
						Debug.Log("手工中断停止");
						break;
					}
					// DownloadHandlerBuffer text is cumulative: it holds every byte received since
					// the request started.
					string response = request.downloadHandler.text;
					if (string.IsNullOrEmpty(response))
					{
						yield return null;
					}
					Debug.Log("持续输出AI问答response");

					if (request.downloadHandler.isDone) //网络请求传输已完成
					{
						if (request.result != UnityWebRequest.Result.Success) //请求失败
						{
							Debug.LogError(request.error);
							// Network or HTTP failure is reported to WormholeSrc. The loop then
							// ends and ResetEvent still runs.
							if (wormholeSrc != null)
							{
								wormholeSrc.InvokeAIRequestFailedCallback(request.error);
							}
							break;
						}
						Debug.Log("流数据传输完毕");
						// A final parse picks up any events that arrived after the previous poll,
						// before the closing events fire.
						HandleStreamingResponse(response); //再处理返回结果
						//收尾处理
						if (!drivenByLastDatum && haveResultData && drivingEventByLastDatum != null)
						{
							// Setting drivenByLastDatum here prevents EndTransData from firing the
							// last-datum event again.
							DriveEventWithString(drivingEventByLastDatum, result, out drivenByLastDatum);
						}
						bool drivenEventEach = false;
						if (drivingEventAllways != null && !string.IsNullOrEmpty(result))
						{
							DriveEventWithString(drivingEventAllways, result, out drivenEventEach);
						}
						if (drivingEventAllwaysByStreamStringPart != null && !string.IsNullOrEmpty(resultPart))
						{
							DriveEventWithString(drivingEventAllwaysByStreamStringPart, resultPart, out drivenEventEach);
							resultPart = "";
						}

						break; //跳出循环
					}

					//返回数据时，数据处理
					if (!HandleStreamingResponse(response))
					{
						// The parser saw finish_reason "stop" before the transfer completed. The
						// same closing steps run, and then the loop ends.
						Debug.Log("流式答案接收结束，result="+result);
						//收尾处理
						if (!drivenByLastDatum && haveResultData && drivingEventByLastDatum != null)
						{
							DriveEventWithString(drivingEventByLastDatum, result, out drivenByLastDatum);
						}
						bool drivenEventEach = false;
						if (drivingEventAllways != null && !string.IsNullOrEmpty(result))
						{
							DriveEventWithString(drivingEventAllways, result, out drivenEventEach);
						}
						if (drivingEventAllwaysByStreamStringPart != null && !string.IsNullOrEmpty(resultPart))
						{
							DriveEventWithString(drivingEventAllwaysByStreamStringPart, resultPart, out drivenEventEach);
							resultPart = "";
						}
						break;
					}


					// 模拟延时
					float time = Time.time;
					// Half-second poll interval, checked every frame so that EndTransData can end
					// the wait early.
					while (Time.time - time < 0.5f)
					{
						if (transferring == false)
						{
							Debug.Log("0.5秒等待的手工中断停止");
							break;
						}

						yield return null;
					}


					yield return null;
				}

				Debug.Log("传送结束");
				// Cleared before ResetEvent so that a later EndTransData call takes its reset
				// branch.
				transferring = false;
				if (request != null)
				{
					request.Abort();
					request.Dispose();
				}

				// 确保在协程结束时调用完成回调
				ResetEvent();
			}
		}

		/// <summary>
		/// Splits the text on "\n\nid:", so the first chunk still begins with "id:" and later
		/// chunks begin with their bare id. For example, "id:1\n…\n\nid:2\n…" gives the chunks
		/// "id:1\n…" and "2\n…". Returns false when output.finish_reason is "stop", and true
		/// otherwise.
		/// </summary>
		private bool HandleStreamingResponse(string response)
		{
			string[] sst = response.Split(new string[] { "\n\nid:" }, StringSplitOptions.RemoveEmptyEntries);

			for (int p = focusPartNum; p < sst.Length; p++)
			{
				try
				{
					var lines = sst[p].Split("\n");

					// The data line is read from index 3, so a chunk needs at least four lines.
					// Shorter chunks are skipped without advancing focusPartNum.
					if (lines.Length < 4)
					{
						Debug.Log("非标准数据："+sst[p]);
						continue;
					}
					int id = 1;
					// Only chunk 0 keeps its "id:" prefix, so it is taken as id 1 and focusPartID
					// is set back to 1 for it.
					if (lines[0].StartsWith("id:"))
					{
						focusPartID = 1;
						id = 1;
					}
					else if(!int.TryParse(lines[0], out id))
					{
						Debug.Log("sst[0]数据转整数有误：" + lines[0]);
						continue;
					}


					// A chunk is read only when its id equals the expected focusPartID. For
					// example, when 3 is expected, a chunk with id 4 is passed over on this pass.
					if (id == focusPartID)
					{
						// lines[3] must be the data line; its first five characters, "data:", are
						// removed before JSON parsing.
						var line = lines[3];
						if (line.StartsWith("data:")) //必须要有data开头
						{
							// 去掉开头的 'data: '
							var dataJson = line.Substring(5).Trim();
							var data = JSON.Parse(dataJson);
							if (data.HasKey("request_id"))
							{
								currentRequestId = data["request_id"].Value;
							}
							// Each model entry overwrites the counts, so with several entries the
							// last entry's input_tokens, output_tokens and model_id are kept.
							if (data.HasKey("usage") && data["usage"].HasKey("models"))
							{
								var models = data["usage"]["models"].AsArray;
								for (int i = 0; i < models.Count; i++)
								{
									if (models[i].HasKey("input_tokens"))
									{
										currentInputTokens = models[i]["input_tokens"].AsInt;
									}
									if (models[i].HasKey("output_tokens"))
									{
										currentOutputTokens = models[i]["output_tokens"].AsInt;
									}
									if (models[i].HasKey("model_id"))
									{
										currentModelId = models[i]["model_id"].Value;
									}
								}
							}
							//主要数据来源
							if (data.HasKey("output"))
							{
								var output = data["output"];
								if (output.HasKey("session_id"))
								{
									// The stored id is sent with the next StartTransData to
									// continue the same session.
									session_id = output["session_id"].Value;
								}

								//正常出货的内容
								var currentContent = "";
								// An event with no output.text still counts as consumed: empty
								// text is appended and both counters advance.
								if (output.HasKey("text"))
								{
									currentContent = output["text"].Value;
								}
								else
								{
									Debug.Log("focusPartID[" + focusPartID+"]HasNoKey[text]:"+dataJson);
								}

								//delta流控
								lock (this)
								{
									resultPart += currentContent;
								}

								result += currentContent;
								haveResultData = true;
								haveDataIn = true;
								// Both counters advance together: focusPartID to the next expected
								// id, and focusPartNum past this chunk.
								focusPartID++;
								focusPartNum++;
								// 检查是否完成
								if (output.HasKey("finish_reason") && output["finish_reason"].Value == "stop")
								{
									// Returning here stops the scan, so chunks after the stop
									// event are not read.
									return false;
								}
							}
							else
							{
								Debug.Log("未包含output节点");
							}
						}
						else
						{
							Debug.Log("非标准数据");
						}
					}
				}
				catch (Exception err)
				{
					// The scan stops at the first chunk that fails to parse; later chunks wait for
					// the next poll.
					Debug.Log("解析出错:" + err.Message + "，忽略该包数据");
					break;
				}
			}

			return true;
		}

		protected override void Update()
		{
			base.Update();
			if (isTestMode)
			{
				var msgIn = "当前为测试模式，当你看到这个文本，说明你当前配置没问题，正确填入虫洞的URL、apiKey、Model便可正常输出，或者发布到SpacePlayer中进行运行";
				// Reveals the placeholder 10 characters per rounded elapsed second: at 1.4 s, 10
				// show; at 1.6 s, 20 show. resultPart receives only the characters beyond the
				// previous result.
				var shown = msgIn.Substring(0, Math.Min(Mathf.RoundToInt(Time.time - startTestTime) * 10, msgIn.Length));
				resultPart += shown.Substring(Math.Min(result.Length, shown.Length));
				result = shown;
				//测试模式结束时
				if (Time.time - startTestTime >= testTimeDuration)
				{
					//driven事件
					if (!drivenByLastDatum && haveResultData && drivingEventByLastDatum != null)
					{
						// After testTimeDuration, the last-datum event receives the whole
						// placeholder, not just the revealed part.
						DriveEventWithString(drivingEventByLastDatum, "当前为测试模式，当你看到这个文本，说明你当前配置没问题，正确填入虫洞的URL、apiKey、Model便可正常输出，或者发布到SpacePlayer中进行运行", out drivenByLastDatum);
					}
					isTestMode = false;
				}
			}
		}

		protected override void OnUpdateDrivingEvent()
		{
			// Nothing is pushed while transferring is false. With a positive interval, pushes wait
			// until more than that many seconds have passed since preDrivingTime; otherwise every
			// call pushes.
			if (!transferring) return;
			//有间隔事件
			if (intervalOfDrivingEventAllways > 0)
			{
				//间隔秒计驱动事件
				if (Time.time - preDrivingTime > intervalOfDrivingEventAllways)
				{
					bool drivenEventEach = false;
					if (drivingEventAllways != null && !string.IsNullOrEmpty(result))
					{
						DriveEventWithString(drivingEventAllways, result, out drivenEventEach);
					}
					if (drivingEventAllwaysByStreamStringPart != null && !string.IsNullOrEmpty(resultPart))
					{
						DriveEventWithString(drivingEventAllwaysByStreamStringPart, resultPart, out drivenEventEach);
						resultPart = "";
					}

					preDrivingTime = Time.time;
				}
			}
			//无间隔事件
			else
			{
				var drivenEventEach = false;
				if (drivingEventAllways != null && !string.IsNullOrEmpty(result))
				{
					DriveEventWithString(drivingEventAllways, result, out drivenEventEach);
				}
				if (drivingEventAllwaysByStreamStringPart != null && !string.IsNullOrEmpty(resultPart))
				{
					DriveEventWithString(drivingEventAllwaysByStreamStringPart, resultPart, out drivenEventEach);
					resultPart = "";
				}
			}
		}

		public override void EndTransData()
		{
			// While streaming, the first call only clears transferring and flushes pending text
			// and the last-datum event. The coroutine then exits and runs ResetEvent. When nothing
			// is streaming, the call resets directly.
			if (transferring)
			{
				Debug.Log("EndTransData.Set  transferring = false；");
				//结束传输
				transferring = false;
				//中途事件收尾
				if (drivingEventAllwaysByStreamStringPart != null && !string.IsNullOrEmpty(resultPart))
				{
					DriveEventWithString(drivingEventAllwaysByStreamStringPart, resultPart, out _);
					resultPart = "";
				}
				//结束事件收尾
				if (!drivenByLastDatum && haveResultData && drivingEventByLastDatum != null)
				{
					DriveEventWithString(drivingEventByLastDatum, result, out drivenByLastDatum);
				}
			}
			else
			{
				ResetEvent();
			}
		}

		private void ResetEvent()
		{
			base.EndTransData();
			if (wormholeSrc != null)
			{
				// Reports the stored usage, model id and request id to WormholeSrc before state is
				// cleared and the entrance is unlocked by Reset.
				wormholeSrc.RecordAIRequestStat(GetAIWormholeType(), currentInputTokens, currentOutputTokens, currentModelId, currentRequestId);
			}
			if (mainCoroutine != null)
			{
				StopCoroutine(mainCoroutine);
			}

			mainCoroutine = null;
			result = "";
			resultPart = "";
			Reset();
		}

		#endregion
	}
}

/*
 * Sends one question as a streamed chat request and turns the growing reply into UnityEvents that
 * carry strings. StartTransData either enters a timed test mode, when url, apiKey or model is
 * missing, or starts the GetStreamingData coroutine. That coroutine polls the whole downloaded
 * text about every half second and hands it to HandleStreamingResponse. The parser appends new
 * delta text to result (the full answer so far) and to resultPart (text not yet delivered).
 * OnUpdateDrivingEvent pushes both strings to listeners and clears resultPart. When the stream
 * ends, the last-datum event fires once and ResetEvent clears state and unlocks the entrance.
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

namespace Wormhole
{
	/// <summary>
	/// 通义千问模型的AI数据虫洞转换器
	/// 传入数据：大模型请求的字符串（相当于从网页form表单提交的逐级参数）
	/// 传出数据：大模型请求的应答字符串（相当于网页form表单提交后的Http应答的返回值）
	/// driven事件：工作中的实时事件 + 工作完全结束的事件
	/// </summary>
	public class WmhQStringToAStringStreamByAli : WormHoleBase, ISetAIAuth
	{
		#region Field

		/// <summary>
		/// These values come from the Inspector or from SetAuthInfo. If any of url, apiKey and
		/// model is empty, StartTransData runs test mode instead of sending a request.
		/// </summary>
		[Header("数据虫洞请求参数,从阿里云获取,url、apikey、model为必填项")]
		[SerializeField] private string url = "";

		[SerializeField] private string apiKey = "";
		[SerializeField] private string model = "";

		/// <summary>
		/// result holds the whole answer received so far. resultPart holds only the text added
		/// since drivingEventAllwaysByStreamStringPart was last driven, and it is cleared each time
		/// that event fires.
		/// </summary>
		protected string result = "";
		protected string resultPart = "";

		/// <summary>
		/// Index of the next blank-line-separated block to parse in the cumulative response.
		/// Starting at 1 skips block 0 on every pass. It grows by one for each delta content read,
		/// so blocks already consumed are not appended twice.
		/// </summary>
		private int focusPartID;

		[Header("drivingEventAllways事件驱动的秒计间隔，为0则是每帧都驱动")]
		public float intervalOfDrivingEventAllways;

		/// <summary>
		/// Time of the last interval-driven push. It is read only when
		/// intervalOfDrivingEventAllways is above zero.
		/// </summary>
		private float preDrivingTime;

		[Header("【方法参数必须是String】AI回答流字符累加后自始至终都驱动的事件")]
		public UnityEvent drivingEventAllways;

		[Header("【方法参数必须是String】AI回答流字符增量驱动的事件")]
		public UnityEvent drivingEventAllwaysByStreamStringPart;

		[Header("【方法参数必须是String】虫洞转换输出的最后一个数据驱动的事件")]
		public UnityEvent drivingEventByLastDatum;

		/// <summary>
		/// Test mode state. StartTransData sets it when credentials are incomplete, and Update
		/// advances it until testTimeDuration seconds have passed since startTestTime.
		/// </summary>
		private bool isTestMode;
		private float testTimeDuration = 2;
		private float startTestTime;

		/// <summary>
		/// The running streaming coroutine, kept so that a new request or ResetEvent can stop it.
		/// </summary>
		private Coroutine mainCoroutine;

		#endregion

		#region Override

		/// <summary>
		/// Fields set in the Inspector take priority. The Resources text asset is read only when at
		/// least one of url, apiKey and model is empty.
		/// </summary>
		protected override void OnLoadConfig()
		{
			base.OnLoadConfig();
			if (!string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(apiKey) && !string.IsNullOrEmpty(model))
			{
				Debug.Log("url、apiKey、model均不为空，说明是自定义的AI，不用加载配置文件");
				return;
			}
			
			TextAsset textAsset = Resources.Load<TextAsset>("WmhQuestionToAnswerStreamByAliCfg");
			if (textAsset == null || textAsset.text == "")
			{
				Debug.Log("无需外部配置文件");
				return;
			}

			SetAuthInfo(textAsset.text);
		}

		/// <summary>
		/// Overwrites only the keys present in the JSON. A config holding just apiKey changes
		/// apiKey and keeps the existing url and model.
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
			Debug.Log("WmhQuestionToAnswerStreamByAli配置文件加载完毕.");
		}

		public string GetAIWormholeType()
		{
			return "WmhQStringToAStringStreamByAli";
		}

		/// <summary>
		/// Calls are refused while the entrance is locked. ResetEvent calls Reset at the end of
		/// each stream, which allows the next question.
		/// </summary>
		public void StartTransData(string content)
		{
			Debug.Log("通义千问提交问题");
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

			//一个或多个为空，则以测试模式运行
			if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(model))
			{
				// Test mode sets the data flags and clears the driven flags so that Update can
				// play the placeholder text and fire the last-datum event once. No request is sent
				// and the entrance is not locked.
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
			result = "";
			// Clearing both buffers before the request keeps text from a previous answer out of
			// the new one.
			resultPart = "";
			OnStartTransData();
			// One user message with streaming on. JsonUtility serialises the public fields model,
			// messages (role and content) and stream.
			var postData = new KeyInAli(model,new []{content},new []{"user"},true); //这里的true表示流式接收
			var jsonData = JsonUtility.ToJson(postData);
			// Only one stream runs at a time: a coroutine still referenced here is stopped before
			// the new one starts.
			if (mainCoroutine != null)
			{
				StopCoroutine(mainCoroutine);
			}
			// The new response text starts empty, so parsing restarts at block 1.
			focusPartID = 1;
			mainCoroutine = StartCoroutine(GetStreamingData(url, jsonData, apiKey));
			LockIn();
		}

		/// <summary>
		/// Polls the request instead of using a streaming callback. Each pass reads all of
		/// downloadHandler.text received so far and reparses it from focusPartID. The loop ends on
		/// a manual stop (transferring cleared by EndTransData), on network completion, on error,
		/// or when the parser sees finish_reason "stop". Every exit path falls through to Abort,
		/// Dispose and ResetEvent.
		/// </summary>
		IEnumerator GetStreamingData(string url, string jsonContent, string apiKey)
		{
			//格式化url，防止反斜杠变成正斜扛
			Uri uri = new Uri(url);
			// Passing the address through Uri normalises it, and the Uri constructor throws on a
			// malformed url before any request is made.
			url = uri.ToString();
			Debug.Log("AI回答地址："+url);

			using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
			{
				byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonContent);
				request.uploadHandler = new UploadHandlerRaw(bodyRaw);
				request.downloadHandler = new DownloadHandlerBuffer();
				request.SetRequestHeader("Authorization", "Bearer " + apiKey);
				request.SetRequestHeader("Content-Type", "application/json");
				request.SetRequestHeader("X-DashScope-SSE", "enable"); // 启用SSE流式输出
				// The coroutine does not yield on the send. It keeps running and inspects progress
				// itself.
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
					// the request started, not just the newest chunk.
					string response = request.downloadHandler.text;
					if (string.IsNullOrEmpty(response))
					{
						yield return null;
					}
					Debug.Log("持续输出AI问答response");

					// Once the download is done, a final parse picks up any blocks that arrived
					// after the previous poll, and then the closing events fire.
					if (request.downloadHandler.isDone) //网络请求传输已完成
					{
						if (request.result != UnityWebRequest.Result.Success) //请求失败
						{
							Debug.LogError(request.error);
							break;
						}
						Debug.Log("流数据传输完毕");
						HandleStreamingResponse(response); //再处理返回结果
						//收尾处理
						if (!drivenByLastDatum && haveResultData && drivingEventByLastDatum != null)
						{
							// drivenByLastDatum becomes true here, so EndTransData cannot fire the
							// last-datum event a second time.
							DriveEventWithString(drivingEventByLastDatum, result, out drivenByLastDatum);
						}
						bool drivenEventEach = false;
						if (drivingEventAllways != null && !string.IsNullOrEmpty(result))
						{
							DriveEventWithString(drivingEventAllways, result, out drivenEventEach);
						}
						// Flushing resultPart here delivers the tail that OnUpdateDrivingEvent has
						// not yet sent.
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
						// same closing steps run as in the completion branch, and then the loop
						// ends.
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
					// Half-second poll interval, checked every frame so that EndTransData can cut
					// the wait short. For example, a stop at 0.2 s leaves the wait, and the outer
					// loop breaks at its next check.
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
		/// Returns false only when a choice reports finish_reason "stop"; true means more data is
		/// expected. Blocks are split on a blank line ("\n\n"), the event separator of server-sent
		/// events.
		/// </summary>
		private bool HandleStreamingResponse(string response)
		{
			string[] sst = response.Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries);

			// For example, with focusPartID at 3 and five blocks, only blocks 3 and 4 are read,
			// and each content delta appended moves focusPartID on by one.
			for (int p = focusPartID; p < sst.Length; p++)
			{
				var line = sst[p];
				try
				{
					if (line.Contains("data:")) //必须要有data开头
					{
						// Substring(5) drops the first five characters, the leading "data:",
						// before the JSON payload is parsed.
						var data = JSON.Parse(line.Substring(5).Trim());

						// 检查choices数组是否存在且非空
						if (data.HasKey("choices"))
						{
							JSONArray choicesArray = data["choices"].AsArray;
							for (int i = 0; i < choicesArray.Count; i++)
							{
								if (choicesArray[i].HasKey("delta") && choicesArray[i]["delta"].HasKey("content"))
								{
									string currentContent = choicesArray[i]["delta"]["content"].Value;
									lock (this)
									{
										resultPart += currentContent;
									}

									result += currentContent;
									haveResultData = true;
									haveDataIn = true;
									focusPartID++;
								}

								// 检查是否完成
								if (choicesArray[i].HasKey("finish_reason") && choicesArray[i]["finish_reason"].Value == "stop")
								{
									// Returning here stops the scan, so blocks after the stop
									// block are not read.
									return false;
								}
							}
						}
					}
				}
				catch (Exception err)
				{
					// The scan stops at the first block that fails to parse. Later blocks wait for
					// the next poll.
					Debug.Log("解析出错:" + err.Message + "，忽略该包数据");
					break;
				}
			}

			return true;
		}

		/// <summary>
		/// Test mode reveals the placeholder 10 characters per rounded elapsed second: at 1.4 s
		/// RoundToInt gives 1, so 10 characters show; at 1.6 s, 20 show. Only the characters beyond
		/// the previous result go into resultPart, so the part event receives just the new slice.
		/// </summary>
		protected override void Update()
		{
			base.Update();
			if (isTestMode)
			{
				var msgIn = "当前为测试模式，当你看到这个文本，说明你当前配置没问题，正确填入虫洞的URL、apiKey、Model便可正常输出，或者发布到SpacePlayer中进行运行";
				var shown = msgIn.Substring(0, Math.Min(Mathf.RoundToInt(Time.time - startTestTime) * 10, msgIn.Length));
				resultPart += shown.Substring(Math.Min(result.Length, shown.Length));
				result = shown;
				//测试模式结束时
				if (Time.time - startTestTime >= testTimeDuration)
				{
					//driven事件
					if (!drivenByLastDatum && haveResultData && drivingEventByLastDatum != null)
					{
						// After testTimeDuration, the last-datum event receives the full
						// placeholder text, not only the part revealed so far, and test mode ends.
						DriveEventWithString(drivingEventByLastDatum, "当前为测试模式，当你看到这个文本，说明你当前配置没问题，正确填入虫洞的URL、apiKey、Model便可正常输出，或者发布到SpacePlayer中进行运行", out drivenByLastDatum);
					}
					isTestMode = false;
				}
			}
		}

		/// <summary>
		/// Pushes the full answer to drivingEventAllways and the undelivered slice to
		/// drivingEventAllwaysByStreamStringPart, then clears that slice. With a positive interval
		/// such as 0.5, a push happens only once more than 0.5 s have passed since preDrivingTime.
		/// At zero or below, a push happens on every call. Empty strings are never sent.
		/// </summary>
		protected override void OnUpdateDrivingEvent()
		{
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
					DriveEventWithString(drivingEventAllways, result,out drivenEventEach);
				}
				if (drivingEventAllwaysByStreamStringPart != null && !string.IsNullOrEmpty(resultPart))
				{
					DriveEventWithString(drivingEventAllwaysByStreamStringPart, resultPart,out drivenEventEach);
					resultPart = "";
				}
			}
		}

		public override void EndTransData()
		{
			// While streaming, the first call only stops the stream: it clears transferring,
			// flushes pending text and fires the last-datum event. The coroutine then exits and
			// runs ResetEvent itself. When nothing is streaming, the call resets directly.
			if (transferring)
			{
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

		/// <summary>
		/// Ends the base transfer, stops the coroutine, clears both buffers, and calls Reset to
		/// unlock the entrance for the next StartTransData.
		/// </summary>
		private void ResetEvent()
		{
			base.EndTransData();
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

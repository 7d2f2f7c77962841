/*
 * Holds the outcome of one HTTP request as plain fields: status, text, raw bytes and error
 * message.
 */
using System.Net.Http;
using UnityEngine;
using UnityEngine.Networking;

namespace Wormhole
{
	public class HTTPResponseResult
	{
		public bool success;                  // 是否请求成功（无网络错误 & code=200）
		public long responseCode;             // HTTP状态码
		public string text;                   // 响应文本（任意类型）
		public byte[] data;                   // 响应文件
		public string error;                  // 错误信息
	}
}

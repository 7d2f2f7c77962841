/*
 * Builds the JSON request body for a chat-style completion call: a model name, a stream flag and a
 * messages array that pairs each content string with a role.
 */
using System;

namespace Wormhole
{
	//将Question转为JSON文本的结构体 - Key层
	[Serializable]
	public class KeyInAli
	{
		[Serializable]
		public class Message
		{
			public string role = "user";
			public string content = "";
		}
		
		public Message[] messages;
		public bool stream;
		public string model = "";

		//_content可以是多个字符串
		public KeyInAli(string _model, string[] _contents, string[] _roles, bool _stream = false)
		{
			model = _model;
			messages = new Message[_contents.Length];
			for (int i = 0, max = _contents.Length; i < max; i++)
			{
				// Contents beyond the end of the roles array get role "user". For example, three
				// contents and one role give the roles [roles[0], user, user].
				if (i >= _roles.Length)
				{
					messages[i] = new Message() { role = "user", content = _contents[i] };
				}
				else
				{
					messages[i] = new Message() { role = _roles[i], content = _contents[i] };
				}
			}
			stream = _stream;
		}
	}
}

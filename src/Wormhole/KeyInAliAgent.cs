/*
 * Builds the request body for an agent call, wrapping the prompt and the optional session and
 * memory ids in input, and the streaming and thoughts flags in parameters.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Wormhole
{
	[Serializable]
	public class KeyInAliAgent
	{
		[Serializable]
		public class AgentInput
		{
			public string prompt;
			public string session_id;
			public string memory_id;
			[SerializeField]
			public Dictionary<string,string> biz_params;
		}

		[Serializable]
		public class Parameters
		{
			public bool incremental_output;
			public bool has_thoughts;
		}
		
		
		public AgentInput input;
		public Parameters parameters;

		public KeyInAliAgent(string _prompt, string _session_id,string _memory_id,bool _stream = false, bool _has_thoughts = false)
		{
			input = new AgentInput {prompt = _prompt};
			// Session and memory ids are set only when they are non-empty, so a first request with
			// no session leaves them at their defaults.
			if (!string.IsNullOrEmpty(_session_id))
			{
				input.session_id = _session_id;
			}

			if (!string.IsNullOrEmpty(_memory_id))
			{
				input.memory_id = _memory_id;
			}
			
			parameters = new Parameters { incremental_output = _stream, has_thoughts = _has_thoughts };
		}
	}
}

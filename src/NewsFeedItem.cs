/*
 * Builds a news feed entry from a server JSON node. Each %key% in the text.default template is
 * replaced with the localized value from text.params or text.lang_params, and the sender and
 * creation time are read from the node.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using SimpleJSON;

public class NewsFeedItem {
	public string token;
	public string message;
	public string sender;
	public string senderId;
	public Dictionary<string, string> data;
	public DateTime timestamp;

	public NewsFeedItem() {
		timestamp = DateTime.Now;
		data = new Dictionary<string, string>();
	}

	public NewsFeedItem(JSONNode data) : this() {
		var text = data["text"].AsObject;
		token = text["string"].Value;
		message = text["default"].Value;
		foreach(var item in text["params"].AsObject) {
			this.data.Add(item.Key, item.Value.Value);
			var val = item.Value.Value;
			if(Localization.Exists(val)) {
				val = Localization.Get(val);
			} else if(val.Length > 0 && Localization.Exists(char.ToUpper(val[0]) + val.Substring(1))) {
				val = Localization.Get(char.ToUpper(val[0]) + val.Substring(1));
			}

			message = message.Replace("%" + item.Key + "%", val);
		}
		
		if(text["lang_params"] != null && text["lang_params"].AsObject != null) {
			foreach(var item in text["lang_params"].AsObject) {
				// The English text of each lang_params entry is used as the localization key.
				var lang = item.Value["en"];
				message = message.Replace("%" + item.Key + "%", Localization.Get(lang.Value));
			}
		}
		
		// Here data is the constructor's JSON parameter, which shadows the field; the field is
		// reached as this.data.
		sender = (string)data["users_name"];
		senderId = (string)(text["friend_id"] ?? string.Empty);
		// created.sec is taken as seconds after GameData.unixEpoch, replacing the DateTime.Now set
		// by the default constructor.
		timestamp = GameData.unixEpoch.AddSeconds((double)data["created"]["sec"].AsInt);
	}
}

/*
 * Describes one item for sale in the store. It is filled only from JSON, because every setter is
 * private. Flags are stored as the integers 1 or 0, and a missing key reads as an empty string,
 * zero or false.
 */
using UnityEngine;
using SimpleJSON;

public class StoreProduct {

	public string id { get; private set; }

	public string title { get; private set; }

	public string duration { get; private set; }

	public bool oneTime { get; private set; }

	public bool hasTrial { get; private set; }

	public bool recommended { get; private set; }

	public float discount { get; private set; }

	public float fullPrice { get; private set; }

	public string sku { get; private set; }

	public string strings { get; private set; }

	public string panel { get; private set; }

	public bool locked { get; private set; }

	public StoreProduct() {
	}

	public static implicit operator JSONNode(StoreProduct product) {
		// Null id, title, duration and panel values become empty strings, while sku and strings
		// are passed through as they are.
		return new JSONClass {
			{"_id", product.id != null ? product.id : string.Empty},
			{"title", product.title != null ? product.title : string.Empty},
			{"duration", product.duration != null ? product.duration : string.Empty},
			{"one_time", new JSONData(product.oneTime ? 1 : 0)},
			{"has_trial", new JSONData(product.hasTrial ? 1 : 0)},
			{"recommended", new JSONData(product.recommended ? 1 : 0)},
			{"discount", new JSONData(product.discount)},
			{"full_price", new JSONData(product.fullPrice)},
			{"sku", product.sku},
			{"strings", product.strings},
			{"panel", product.panel != null ? product.panel : string.Empty},
			{"locked", new JSONData(product.locked ? 1 : 0)}
		};
	}

	public static implicit operator StoreProduct(JSONNode data) {
		// An "_id" given as an object contributes its "$id" value, and any other "_id" contributes
		// its own text. The writer above always emits the flat form, so a nested id comes back as
		// a plain string.
		return new StoreProduct {
			id = data["_id"] != null ? (data["_id"]["$id"] != null ? data["_id"]["$id"].Value : data["_id"].Value) : string.Empty,
			title = data["title"] != null ? data["title"].Value : string.Empty,
			duration = data["duration"] != null ? data["duration"].Value : string.Empty,
			oneTime = data["one_time"] != null ? data["one_time"].AsInt == 1 : false,
			hasTrial = data["has_trial"] != null ? data["has_trial"].AsInt == 1 : false,
			recommended = data["recommended"] != null ? data["recommended"].AsInt == 1 : false,
			discount = data["discount"] != null ? data["discount"].AsFloat : 0,
			fullPrice = data["full_price"] != null ? data["full_price"].AsFloat : 0,
			sku = data["sku"] != null ? data["sku"].Value : string.Empty,
			strings = data["strings"] != null ? data["strings"].Value : string.Empty,
			panel = data["panel"] != null ? data["panel"].Value : string.Empty,
			locked = data["locked"] != null ? data["locked"].AsInt == 1 : false
		};
	}

}

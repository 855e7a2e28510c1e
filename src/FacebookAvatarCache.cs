/*
 * Holds downloaded avatar textures by key. The getter returns null for a null, empty or unknown
 * key, and the setter adds or replaces.
 */
using UnityEngine;
using System.Collections.Generic;

public class FacebookAvatarCache : MonoBehaviour {
	
	private Dictionary<string, Texture2D> _cache;
	
	// Use this for initialization
	void Start () {
		_cache = new Dictionary<string, Texture2D>();
		
	}
	
	public Texture2D this[string key]
	{
		get 	{return string.IsNullOrEmpty(key) || !_cache.ContainsKey(key) ? null : _cache[key];}	
		set		{_cache[key] = value; }
	}
}

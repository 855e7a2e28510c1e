/*
 * Gets each level's config into the temporary cache folder and opens the chosen level.
 * configDownloader waits a frame and then starts one download per OpenScene. A failed server
 * request falls back to loadOfflineConfig, which copies the bundled config and its override file
 * from streaming assets. Both routes end in startGame, which fades to a scene only when the level
 * matches the one updateAndLaunchGame chose, so completions for other levels do nothing.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;

public class ConfigDownloader : MonoBehaviour {

	private string _levelToLoad;

	public void updateAndLaunchGame(GameObject source) {
		OpenScene target = source.GetComponent<OpenScene>();
		_levelToLoad = target._levelToLoad;
		startGame(_levelToLoad);

	}

	IEnumerator downloadSingleConfig (string level) {
		
		WWWForm form = new WWWForm ();
		form.AddField("name", "value");
		string path = UserDataManager.instance.serverURL + "/" + GameFramework.wwwConfigPath + level + GameFramework.configSuffix;
		
		string tempPath = Application.temporaryCachePath + "/" + level + GameFramework.configSuffix;
		
		// Passing form data makes WWW send a POST with the default headers.
		WWW downloader = new WWW (path, form.data, UserDataManager.defaultFormHeaders);
		yield return downloader;
		
		// if we fail loading server config, pull from resources to load the game.
		if (Application.isWebPlayer || (downloader.error == null && writeConfigFile(tempPath, downloader.bytes, downloader.bytesDownloaded))) {
			startGame(level);		
		} else {
			StartCoroutine(loadOfflineConfig(level));
		}

	}
	

	
	IEnumerator loadOfflineConfig (string level) {
		string path;
		string overridePath;
		string tempPath;
		string overrideTempPath;
		path = Application.streamingAssetsPath + "/" + GameFramework.localConfigPath + level + GameFramework.configSuffix;
		tempPath = Application.temporaryCachePath + "/" + level + GameFramework.configSuffix;
		// Everything after the last dot is swapped for the override suffix and the dot is kept; a
		// path with no dot becomes the suffix alone.
		overridePath = path.Substring(0, path.LastIndexOf('.')+1) + GameFramework.configOverrideSuffix;
		overrideTempPath = tempPath.Substring(0, tempPath.LastIndexOf('.')+1) + GameFramework.configOverrideSuffix;
		
		// On Android the streaming assets path is already a URL inside the package; elsewhere WWW
		// needs the file: scheme.
		if (Application.platform != RuntimePlatform.Android) {
			path = "file:" + path;
			overridePath = "file:" + overridePath;
		}
		WWW downloader = new WWW (path);
		yield return downloader;
		
		if (downloader.error == null) {
			writeConfigFile(tempPath, downloader.bytes, downloader.bytesDownloaded);
		}
		downloader = new WWW (overridePath);
		yield return downloader;
		
		if (downloader.error == null) {
			writeConfigFile(overrideTempPath, downloader.bytes, downloader.bytesDownloaded);
		}
		
		// Runs even when neither file could be read.
		startGame(level);
	}

	private bool writeConfigFile(string path, byte[] data, int count) {
		FileStream file = null;
		if (!File.Exists(path)) {
			file = new FileStream(path, FileMode.Create, FileAccess.Write);
		} else {
			// Truncate empties the existing file before the write.
			file = new FileStream(path, FileMode.Truncate, FileAccess.Write);
		}
		
		if (file != null && file.CanWrite) {
			file.Write(data, 0, count);
			file.Close();
			return true;
		}
		return false;
	}
	
	void startGame (string level) {
		if (_levelToLoad == level) {
			UIRoot root = FindObjectOfType<UIRoot>();
			SceneTransition transition = root.GetComponent<SceneTransition>();
			transition.fadeToScene(_levelToLoad);
		}
	}

	IEnumerator configDownloader () {
		yield return 0;
		var scenes = FindObjectsOfType<OpenScene>();
		foreach (var scene in scenes) {
			// Each level's download runs as its own coroutine.
			StartCoroutine(downloadSingleConfig(scene._levelToLoad));
		}
	}
}

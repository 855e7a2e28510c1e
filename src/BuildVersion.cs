using UnityEngine;

/// <summary>
/// Reads the 'build.version' Text Asset on demand, trimming the trailing line endings, and exposes
/// the version string and a numeric version code.  To be useful, this class needs a
/// "build.version" Text Asset in a Resources folder in the Asset directory.
/// </summary>
public class BuildVersion {
	
	private static string _version;
	private static int _versionCode;
	
	public static string version {
		get {
			// An empty or missing asset leaves the cache empty, so the load is retried on each
			// read.
			if( string.IsNullOrEmpty(_version) ) {
				var versionFile = Resources.Load<TextAsset>("build.version");
				if( versionFile != null && !string.IsNullOrEmpty(versionFile.text) ) {
					_version = versionFile.text.TrimEnd(new char[] { '\r', '\n' });
				}
			}
			
			return _version;
		}
	}
	
	public static int versionCode {
		get {
			if( _versionCode == 0 && !string.IsNullOrEmpty(version) ) {
				// Drops the dots and parses the rest, for example "1.2.3" gives 123; a failed
				// parse leaves 0, which is retried on the next read.
				int.TryParse(version.Replace(".", string.Empty), out _versionCode);
			}
			
			return _versionCode;
		}
	}
	
	
}

// Stand-in for the Google Play expansion-file downloader plugin: written from the scripts' calls.
// There are no expansion (OBB) files here; the app's data counts as already in place.
public static class GooglePlayDownloader
{
    // The main expansion file's path: the given expansion path itself, never null, so callers
    // waiting for the file go on at once.
    public static string GetMainOBBPath(string expansionFilePath)
    {
        return expansionFilePath ?? string.Empty;
    }
}

/*
 * Starts an analytics session through KontagentBinding on Awake and keeps this object alive across
 * scene loads. It raises the offline queue limit and sends device details with the build version.
 * Going to the background logs a suspend event and stops the session, and returning restarts it
 * and logs a resume event. The key depends on the build type and the QA flag.
 */
using System.Collections.Generic;
using UnityEngine;

public class UpsightAccount : MonoBehaviour
{
    public string _AndroidKeyQA;
    public string _AndroidKeyProduction;
    public string _AmazonKeyQA;
    public string _AmazonKeyProduction;
    public string _iOSKeyQA;
    public string _iOSKeyProduction;
    public bool _testServer;
    private bool _QAMode;

    private int _maxOfflineQueueSize = 499;

    /// <summary>
    /// Amazon builds use the Amazon keys and all others use the Android keys. _QAMode picks QA over
    /// production.
    /// </summary>
    private string appKey { get
        {
            if (UserDataManager.isAmazonBuild)
                return _QAMode ? _AmazonKeyQA : _AmazonKeyProduction;
            else
                return _QAMode ? _AndroidKeyQA : _AndroidKeyProduction;
        } }


    void Awake()
    {
        DontDestroyOnLoad(this.gameObject);
        KontagentBinding.startSession(appKey, _testServer);
        KontagentBinding.changeMaxQueueSizeForSessionApiKey(_maxOfflineQueueSize, appKey);

        //Setting KT device information
        Dictionary<string, string> devInfo = new Dictionary<string, string>();

        // The major version is sent only when BuildVersion.version is non-empty.
        if(!string.IsNullOrEmpty(BuildVersion.version))
        {
            devInfo["v_maj"] = BuildVersion.version;
        }

        devInfo.Add("Device_Model", SystemInfo.deviceModel);
        devInfo.Add("Device_Type", SystemInfo.deviceType.GetTypeCode().ToString());
        devInfo.Add("Device_ID", SystemInfo.deviceUniqueIdentifier);
        devInfo.Add("Device_OS", SystemInfo.operatingSystem);

        KontagentBinding.sendDeviceInformation(devInfo);
    }
    
    void OnApplicationPause(bool pauseStatus)
    {
        // Unity calls this with true when the app goes to the background and false when it
        // returns.
        if (pauseStatus)
        {
            Analytics.LogEvent("Application General Suspend");
            KontagentBinding.stopSession();
        }
        else
        {
            KontagentBinding.startSession(appKey, _testServer);
            Analytics.LogEvent("Application General Resume");
        }
    }
}

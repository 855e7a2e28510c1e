using System.Linq;
using System.Net.Http;
using SimpleJSON;
using UnityEngine;
using Xunit;

// "Recalibrate" on the account panel: the questionnaire is taken again in the sign-in scene, its
// answers are posted to the server, and the next welcome brings them back.
public class RecalibrateTests
{
    // A signed-in account as LoginManager leaves it after a sign-up: session and device token stored.
    static void SignUp()
    {
        var body = "email=recal" + System.Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com&password=secret1&mc_name=Ann&birth_date_m=5&birth_date_d=4&birth_date_y=1985&deviceid=test";
        using var http = new HttpClient();
        var reply = JSON.Parse(http.PostAsync(TestHost.ServerUrl + "create-account.php",
            new StringContent(body, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded")).Result.Content.ReadAsStringAsync().Result);
        PlayerPrefs.SetString("sessionId", reply["sessionId"].Value);
        PlayerPrefs.SetString("deviceToken", reply["device_token"].Value);
        UserDataManager.instance.needsSignIn = false;
        UserDataManager.instance.needsQuestionnaire = false;
        UserDataManager.instance.serverURL = TestHost.ServerUrl;
        UserDataManager.instance.useQuestionnaireGames = false;   // as every launch sets it (WebListenerScript)
    }

    static T Any<T>() where T : Component =>
        Engine.RootObjects.Select(r => r.GetComponentInChildren<T>(true)).First(c => c != null);

    static GameObject Page(int n) => GameObject.Find("Questionnaire").transform.Find("_childCenterer/page" + n).gameObject;

    [Fact]
    public void RecalibratePostsTheNewAnswersAndTheNextWelcomeBringsThemBack()
    {
        TestHost.Reset();
        SignUp();
        TestHost.Load("mainMenu");
        TestHost.Run(4f);

        Any<AccountPanel>().OnRecalibrate();
        Any<PopupDialog>()._yesButton.SendMessage("OnClick");
        TestHost.Run(3f);
        Assert.Equal("loginScreen", Application.loadedLevelName);

        var yes = Page(1).transform.Find("q1/Yes").gameObject;
        UICamera.Press(yes);
        UICamera.Release(yes);
        for (int page = 1; page <= 6; page++)
        {
            Page(page).GetComponent<QuestionnairePage>().OnContinueButton();
            TestHost.Run(2f);
        }
        TestHost.Run(5f);

        Assert.Equal("mainMenu", Application.loadedLevelName);
        var memory = UserDataManager.instance.domainData[DomainCategory.Memory];
        Assert.Equal(new[] { 5, 3, 3 }, memory.answers);
        Assert.Equal(0.73f, memory.pScore, 2);   // the server's mean of 5, 3, 3 over 5
    }
}

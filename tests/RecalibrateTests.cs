using UnityEngine;
using Xunit;

// "Recalibrate" on the account panel: the questionnaire is taken again in the sign-in scene, its
// answers are posted to the server, and the next welcome brings them back.
public class RecalibrateTests
{
    static GameObject Page(int n) => GameObject.Find("Questionnaire").transform.Find("_childCenterer/page" + n).gameObject;

    [Fact]
    public void RecalibratePostsTheNewAnswersAndTheNextWelcomeBringsThemBack()
    {
        TestHost.Reset();
        TestHost.SignUp();
        UserDataManager.instance.useQuestionnaireGames = false;   // as every launch sets it (WebListenerScript)
        TestHost.OpenMenu();

        TestHost.FindAny<AccountPanel>().OnRecalibrate();
        TestHost.FindAny<PopupDialog>()._yesButton.SendMessage("OnClick");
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

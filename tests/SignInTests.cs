/*
 * Drives the sign-in scene through the handlers its buttons and wheels call: choosing a birth
 * year, creating an account, answering the questionnaire, signing in and out, and recovering a
 * password. The helpers reach scene objects by path from a named root object, and each step runs
 * the engine for a while afterwards so that tweens and server replies can land. Tests that need an
 * existing account make it, sign out and restart, so only the account's PlayerPrefs carry over.
 * The last two tests check that offline data and questionnaire answers read back what was saved.
 */
using System.Linq;
using UnityEngine;
using Xunit;

// The sign-in scene's jobs run as a new user would: the handlers its buttons and wheels call.
public class SignInTests
{
    /// <summary>
    /// The path is split at the first slash only: "LoginManager/form/email" finds the root named
    /// LoginManager and then its child at "form/email". First throws if there is no root with that
    /// name.
    /// </summary>
    static GameObject At(string path)
    {
        var parts = path.Split(new[] { '/' }, 2);
        var root = Engine.RootObjects.First(r => r.name == parts[0]);
        return parts.Length == 1 ? root : root.transform.Find(parts[1]).gameObject;
    }

    static string Text(string path) { return At(path).GetComponent<UILabel>().text; }

    static void Type(string path, string text) { At(path).GetComponent<UIInput>().value = text; }

    // The birth-date wheels, as the popup and a drag that settles on a year leave them.
    static void ChooseBirthYear(int year)
    {
        var manager = TestHost.Find<CreateAccountManager>();
        // The popup is shown first, and then the year grid is centred on the child named after the
        // year. The half second of running lets the wheel settle before birthdate is read.
        manager.showBirthdayPopup(At("CreateAccountManager/birthdayPopup"));
        At("CreateAccountManager/_yearField/scroll/grid").GetComponent<UICenterOnChild>()
            .CenterOn(At("CreateAccountManager/_yearField/scroll/grid/" + year).transform);
        TestHost.Run(0.5f);
    }

    static void CreateAccount(string email, string password, string name)
    {
        Type("LoginManager/form/email", email);
        Type("LoginManager/form/password", password);
        Type("LoginManager/_firstNameField", name);
        // The handler is given the field objects that the Type calls above filled, and its first
        // and fourth arguments are passed as null.
        TestHost.Find<LoginManager>().createAccountDetails(null, At("LoginManager/form/email"), At("LoginManager/form/password"), null,
            At("LoginManager/_firstNameField"), At("LoginManager/_lastNameField"), At("LoginManager/form/gender"), At("LoginManager/form/birthday"));
        TestHost.Run(2f);
    }

    static void SignIn(string email, string password)
    {
        Type("LoginManager/form/email", email);
        Type("LoginManager/form/password", password);
        // Sign-in errors are written to the signInError label, which the tests then read.
        TestHost.Find<LoginManager>().signIn(At("LoginManager/form/email"), At("LoginManager/form/password"), At("LoginManager/form/signInError"));
        TestHost.Run(1f);
    }

    // Answers the first question of the first page with yes, goes through the six pages, and lets
    // the results be calculated until the intro page's continue button is tapped.
    static void AnswerQuestionnaire()
    {
        // A press followed by a release taps Yes on the first question, the only answer given, and
        // then each of the six pages is continued in turn.
        UICamera.Press(At("Questionnaire/_childCenterer/page1/q1/Yes"));
        UICamera.Release(At("Questionnaire/_childCenterer/page1/q1/Yes"));
        for (int page = 1; page <= 6; page++)
        {
            At("Questionnaire/_childCenterer/page" + page).GetComponent<QuestionnairePage>().OnContinueButton();
            TestHost.Run(2f);
        }
        // Fifteen seconds gives the results calculation time to finish before the continue button
        // is tapped.
        TestHost.Run(15f);
    }

    static void ContinueFromResults()
    {
        // This runs the continue button's onClick delegates directly instead of simulating a
        // touch.
        EventDelegate.Execute(At("CalculatePanel/_introPage/continue").GetComponent<UIButton>().onClick);
        TestHost.Run(3f);
    }

    // An account made in the sign-in scene, signed out, and the app started again.
    static void CreateAccountAndSignOut(string email)
    {
        CreateAccount(email, "secret1", "Ann");
        // Logging out and restarting keeps PlayerPrefs, and Launch then lands in the sign-in scene
        // with the account already on the server.
        UserDataManager.instance.OnLogOut();
        TestHost.Restart();
        TestHost.Launch();
        TestHost.Run(2f);
    }

    /// <summary>
    /// Eight hex digits of a new Guid keep each account's email apart from those made earlier
    /// against the same server, so the only repeat is the one a test makes on purpose.
    /// </summary>
    static string NewEmail() { return "user" + System.Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com"; }

    [Fact]
    public void SignUpWithAnAdultBirthDateAnswersTheQuestionnaireAndReachesTheMainMenu()
    {
        TestHost.Reset();
        TestHost.Launch();
        ChooseBirthYear(1990);
        Assert.Equal(1990, TestHost.Find<CreateAccountManager>().birthdate.Year);

        string email = NewEmail();
        CreateAccount(email, "secret1", "Ann");
        AnswerQuestionnaire();
        // The Yes answer is stored as 5 in the first Memory answer.
        Assert.Equal(5, UserDataManager.instance.domainData[DomainCategory.Memory].answers[0]);
        Assert.EndsWith(Localization.Get("Questionnaire_complete"), Text("CalculatePanel/_textWidget/ExecutiveFunctions"));

        ContinueFromResults();
        Assert.Equal("mainMenu", Application.loadedLevelName);

        // The answers were posted on the way to the menu: its welcome sync brings them back, and
        // a later sign-in needs no questionnaire.
        TestHost.Run(4f);
        var memory = UserDataManager.instance.domainData[DomainCategory.Memory];
        // The score is the mean over 5: (5 + 3 + 3) / 3 = 3.667, and 3.667 / 5 = 0.733, which is
        // 0.73 to 2 places.
        Assert.Equal(new[] { 5, 3, 3 }, memory.answers);
        Assert.Equal(0.73f, memory.pScore, 2);
        // The check posts straight to login.php, bypassing the scene, to ask whether the server
        // records a questionnaire.
        Assert.True(TestHost.Post("login.php", "email=" + email + "&password=secret1&deviceid=test")["has_questionnaire"].AsBool);
    }

    [Fact]
    public void AChildsBirthDateGetsTheUnder13PopupAndNoAccount()
    {
        TestHost.Reset();
        TestHost.Launch();
        // A birth year eight years back makes a child, which should bring up the under-13 popup
        // with no account and the questionnaire left hidden.
        ChooseBirthYear(System.DateTime.Today.Year - 8);
        CreateAccount(NewEmail(), "secret1", "Kid");

        Assert.Equal(1f, At("LoginManager/_ageRestrictionPopup").GetComponent<UIWidget>().alpha);
        Assert.False(UserDataManager.instance.completedQuestionnaire);
        Assert.Equal(0f, At("Questionnaire/_scrollViewTween").GetComponent<UIWidget>().alpha);
    }

    [Fact]
    public void EmptyOrBadFieldsAndARepeatedEmailAreRefusedWithTheirMessages()
    {
        TestHost.Reset();
        TestHost.Launch();
        ChooseBirthYear(1985);
        // All three fields are invalid at once, and each one gets its own error label.
        CreateAccount("not-an-email", "123", "");
        Assert.Equal("Please enter a valid email address.", Text("LoginManager/form/email/outline/error"));
        Assert.Equal("Passwords need at least 6 characters.", Text("LoginManager/form/password/outline/error"));
        Assert.Equal("Please enter your first name.", Text("LoginManager/_firstNameField/outline/error"));
        CreateAccount(NewEmail(), "secret1", "Ann");
        // After a valid retry the email error fades to alpha 0.
        Assert.Equal(0f, At("LoginManager/form/email/outline/error").GetComponent<UILabel>().alpha);

        string email = NewEmail();
        // The email's account already exists by the second attempt, so creating it again must
        // bring up the duplicate message.
        CreateAccountAndSignOut(email);
        ChooseBirthYear(1985);
        CreateAccount(email, "secret1", "Ann");
        Assert.Equal("An account with this email already exists.", Text("LoginManager/form/email/outline/error"));
    }

    [Fact]
    public void AfterARestartTheUserIsSignedInByItselfAndSigningOutReturnsToTheSplash()
    {
        TestHost.Reset();
        TestHost.Launch();
        ChooseBirthYear(1990);
        CreateAccount(NewEmail(), "secret1", "Ann");
        AnswerQuestionnaire();
        ContinueFromResults();

        // Restart keeps PlayerPrefs, so Launch alone must bring the user to the main menu.
        TestHost.Restart();
        TestHost.Launch();
        TestHost.Run(2f);
        Assert.Equal("mainMenu", Application.loadedLevelName);

        TestHost.Find<MenuUserDataTracker>().signOut();
        TestHost.Run(3f);
        Assert.Equal("loginScreen", Application.loadedLevelName);
        // After signing out, the sign-in scene opens on its splash panel, which is fully shown.
        Assert.Equal(1f, At("LoginManager/_splashPanelTween").GetComponent<UIWidget>().alpha);
    }

    [Fact]
    public void SigningInByEmailRefusesAWrongPasswordAndRecoveryAnswersKnownAndUnknownEmails()
    {
        TestHost.Reset();
        TestHost.Launch();
        ChooseBirthYear(1990);
        string email = NewEmail();
        CreateAccountAndSignOut(email);

        SignIn(email, "wrong-one");
        Assert.Equal(Localization.Get("Login_IncorrectEmailOrPassword"), Text("LoginManager/form/signInError"));

        var manager = TestHost.Find<LoginManager>();
        var send = At("LoginManager/_recoverPasswordContent/send");
        // The hit is copied, given the send button's collider and stored back, so UICamera.lastHit
        // points at the send button when the popup handler runs.
        var hit = UICamera.lastHit; hit.collider = send.GetComponent<Collider>(); UICamera.lastHit = hit;
        var popup = At("LoginManager/recoverPasswordPopup");
        manager.recoverPasswordPopup(At("LoginManager/form/email"), At("LoginManager/_recoverPasswordContent/email"));
        popup.GetComponent<TweenAlpha>().PlayForward();   // as the scene's button opening it does
        TestHost.Run(1f);
        Assert.Equal(1f, popup.GetComponent<UIWidget>().alpha);
        Type("LoginManager/_recoverPasswordContent/email", "nobody@example.com");
        // An unknown email fills the sign-in error and hides the popup again.
        manager.recoverPassword(At("LoginManager/_recoverPasswordContent/email"), At("LoginManager/form/signInError"), popup);
        TestHost.Run(1f);
        Assert.Equal(Localization.Get("Login_EmailNotFound"), Text("LoginManager/form/signInError"));
        Assert.Equal(0f, popup.GetComponent<UIWidget>().alpha);
        Type("LoginManager/_recoverPasswordContent/email", email);
        // A known email clears the error and shows the recovery label instead.
        manager.recoverPassword(At("LoginManager/_recoverPasswordContent/email"), At("LoginManager/form/signInError"), popup);
        TestHost.Run(1f);
        Assert.Equal("", Text("LoginManager/form/signInError"));
        Assert.Equal(1f, At("LoginManager/_recoverPasswordLabel").GetComponent<UIWidget>().alpha);

        // The right password signs in: needsSignIn becomes false and the email is recorded.
        SignIn(email, "secret1");
        Assert.False(UserDataManager.instance.needsSignIn);
        Assert.Equal(email, UserDataManager.instance.email);
    }

    [Fact]
    public void DemographicsSavedReadBackWithTheSameBirthday()
    {
        TestHost.Reset();
        // The user name is set first, so loading and saving run for a named user.
        UserDataManager.instance.userName = "ann@example.com";
        UserDataManager.instance.loadOfflineData();
        var birthday = new System.DateTime(1990, 6, 15);
        UserDataManager.instance.demographics.birthday = birthday;
        UserDataManager.instance.saveOfflineData();

        // Loading again right after saving must give back exactly the same date.
        UserDataManager.instance.loadOfflineData();
        Assert.Equal(birthday, UserDataManager.instance.demographics.birthday);
    }

    [Fact]
    public void QuestionnaireAnswersSavedBeforeLeavingTheSceneAreThereWhenItStartsAgain()
    {
        TestHost.Reset();
        UserDataManager.instance.domainData[DomainCategory.Memory].answers.AddRange(new[] { 5, 1, 3 });
        UserDataManager.instance.saveQuestionnaireAnswers();
        // No Restart separates the save from Launch, and afterwards the list must hold exactly
        // those three values.
        TestHost.Launch();

        Assert.Equal(new[] { 5, 1, 3 }, UserDataManager.instance.domainData[DomainCategory.Memory].answers);
    }
}

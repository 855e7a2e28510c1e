/*
 * Taps the demographics drop-downs and the continue button, then restarts the app to check that
 * the chosen values come back and that the captions show them as saved. Before any choice is made,
 * gender reads NotListed and the caption ends with ": not entered".
 */
using UnityEngine;
using Xunit;

// The demographics panel of the account settings.
public class DemographicsTests
{
    /// <summary>
    /// A press followed by a release on the same object, which UICamera treats as a click.
    /// </summary>
    static void Tap(Component choice) { UICamera.Press(choice.gameObject); UICamera.Release(choice.gameObject); }

    [Fact]
    public void TappedChoicesAreSavedToTheServerAndShownAsSavedAfterARestart()
    {
        TestHost.Reset();
        TestHost.SignUp();
        TestHost.OpenMenu();
        var panel = TestHost.FindAny<DemographicsPanel>();

        // The panel is configured and given two seconds to fill in the current values before the
        // defaults are checked.
        panel.configurePanel();
        TestHost.Run(2f);
        Assert.Equal(DemographicData.Gender.NotListed, UserDataManager.instance.demographics.gender);
        Assert.EndsWith(": not entered", panel._genderDropDown._mainButton.caption);

        // Each choice is a child object named by its localized caption, so the lookup follows the
        // current language.
        Tap(panel._genderDropDown.transform.Find(Localization.Get("Demographics_Gender_Female")));
        Tap(panel._educationDropDown.transform.Find(Localization.Get("Demographics_Education_secondary")));
        Tap(panel._occupationDropDown.transform.Find(Localization.Get("Demographics_Occupation_science")));
        Tap(panel._continueButton);
        TestHost.Run(2f);
        Assert.False(UserDataManager.instance.needsDemographics);   // the server answered success

        // After the restart the panel is looked up and configured again before the saved values
        // are read.
        TestHost.Restart();
        TestHost.OpenMenu();
        panel = TestHost.FindAny<DemographicsPanel>();
        panel.configurePanel();
        TestHost.Run(2f);
        var demographics = UserDataManager.instance.demographics;
        Assert.Equal((DemographicData.Gender.Female, "secondary", "science"), (demographics.gender, demographics.education, demographics.occupation));
        string saved = Localization.Get("Demographics_DropDown_Default");
        // A saved caption is the Default format filled with the localized field name and the
        // chosen value, for example the gender label and Female.
        Assert.Equal(string.Format(saved, Localization.Get("Demographics_Button_gender"), Localization.Get("Demographics_Gender_Female")), panel._genderDropDown._mainButton.caption);
        Assert.Equal(string.Format(saved, Localization.Get("Demographics_Button_occupation"), Localization.Get("Demographics_Occupation_science")), panel._occupationDropDown._mainButton.caption);
    }
}
